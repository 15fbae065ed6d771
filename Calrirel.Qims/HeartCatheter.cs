namespace Calrirel.Qims;

/// <summary>Ein Befund aus einer Herzkatheteruntersuchung.</summary>
/// <param name="Ventfunk">Die Ventrikelfunktion (<c>VENTFUNK</c>).</param>
/// <param name="Lvef">Die Ejektionsfraktion.</param>
public readonly record struct HeartCatheter(int Ventfunk, int Lvef);
