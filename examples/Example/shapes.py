import math


def circle_area(radius):
    return math.pi * radius * radius


def label(name, sides):
    return f'{name} has {sides} sides'


def perimeter(sides, length):
    return sides * length
