/*
 * Numbers three workflows 1 to 3, so zero names none.
 */
namespace MibeRen.Epic.Shared
{
    public enum EpicWorkflow
    {
        Shared = 1,
        BedSideNurseDocumentation,
        ClinicalExamRoom
    }
}
