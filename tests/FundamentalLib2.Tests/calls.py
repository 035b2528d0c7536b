seen = []


def add(a, b):
    return a + b


def half(x):
    return x / 2


def negate(b):
    return not b


def greet(name):
    return 'hi ' + name


def remember(x):
    seen.append(x)


def recall():
    return seen[-1]


def nothing():
    return None


def fail(message):
    raise ValueError(message)
