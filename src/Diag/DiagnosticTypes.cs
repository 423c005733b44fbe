/*
 * Status and verdict enums for diagnostic results.
 */
namespace DiskCloner.Diag
{
    public enum DiagState { Ok, Fixable, ToDo, Failed, Info }

    public enum DiagVerdictLevel { Healthy, Fixable, DataLikely, Physical, Unknown }
}
