/*
 * Two enums: a scale grade valued 0 to 2, and a solve mode.
 */
namespace QuabeTec.ScaleCalculator;

public enum ScaleGrade { Large = 0, Medium = 1, Small = 2 }

public enum SolveMode { Real, Map, Scale }
