import numpy as np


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


def echo(x):
    return x


def swap(pair):
    return pair[1], pair[0]


def doubled(a):
    return np.transpose(a) * 2


def cumsum(a):
    return np.cumsum(a)


def narrowed(a):
    return a.astype(np.int16)


def scalar(x):
    return np.int64(x) * 3


def info():
    return {'a': 1}
