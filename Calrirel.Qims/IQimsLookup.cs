/*
 * Declares the five per-operation lookups the calculation reads, whose names and parameters mirror
 * the lookup statements in QimsSql.
 */
using System.Collections.Generic;

namespace Calrirel.Qims;

/// <summary>
/// The per-operation facts the calculation reads beyond the operations list.
/// </summary>
public interface IQimsLookup
{
    int CountPreviousOperations(string patientRelakey, DateTime admission);
    HeartCatheter? LatestHeartCatheter(string patientRelakey, DateTime operationDate);
    int CountPostInfarctionVsd(string caseRelakey);
    IEnumerable<(string Icd10, string SecondaryCode)> Diagnoses(string operationRelakey);
    IEnumerable<string> Procedures(string operationRelakey);
}
