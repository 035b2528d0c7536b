/*
 * Loads shapes.py from the program's directory as an IShapes module and prints three calls, each
 * running the Python function with the interface method's name.
 */
using System;
using System.IO;
using FundamentalLib2.LessPythonInvoke;

using var module = new PythonModule<IShapes>(Path.Combine(AppContext.BaseDirectory, "shapes.py"));
Console.WriteLine($"circle_area(2) = {module.Api.circle_area(2)}");
Console.WriteLine($"label(\"square\", 4) = {module.Api.label("square", 4)}");
Console.WriteLine($"perimeter(6, 1.5) = {module.Api.perimeter(6, 1.5)}");

public interface IShapes
{
    double circle_area(double radius);
    string label(string name, int sides);
    double perimeter(int sides, double length);
}
