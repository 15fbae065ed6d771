/*
 * Sets the Bundesland of every operation from its postal code through the specification store;
 * a postal code that the store can't place is logged and leaves the Bundesland empty.
 */
namespace Calrirel.Domain;

public static class BundeslandAssigner
{
    public static void Assign(IReadOnlyList<Case> cases, ISpecificationStore store, IDiagnosticLog log)
    {
        foreach (var c in cases)
        {
            foreach (var op in c.Operations)
            {
                op.Bundesland = store.GetBundesland(op.PostalCode) ?? "";
                if (op.Bundesland.Length == 0)
                {
                    log.Error("Keine Zuordnung zu einem Bundesland für PLZ: " + op.PostalCode + " Fall: " + op.CaseNumber);
                }
            }
        }
    }
}
