namespace DalriVio.Core;

public static class Tolerances {
    // Tolerance for a curve to be considered short.
    public static double ShortCurve = 0.00256026455729167;

    // Tolerance to check a coincidence between two points or vertices.
    public static double Vertex = 0.0005233832795; // feet

    // Tolerance to check a coincidence between two angles, in radians.
    public static double Angle = 0.0001745329252;
}
