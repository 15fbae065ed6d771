/*
 * One patient case: the header fields taken from its first kept operation and its operations,
 * sorted by date when the rows are grouped and filtered again by the classifier.
 */
namespace Calrirel.Domain;

public sealed class Case
{
    public string CaseNumber { get; set; } = "";

    public string Name { get; set; } = "";

    public string Surname { get; set; } = "";

    public string BirthDate { get; set; } = "";

    public string PostalCode { get; set; } = "";

    public string Sex { get; set; } = "";

    public bool Deceased { get; set; }

    public List<Operation> Operations { get; set; } = [];
}
