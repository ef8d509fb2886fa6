/*
 * Contract for looking up solution documents by an issue signature query.
 */
namespace VellaTia.Builders
{
    public interface ISolutionFindingService
    {
        SolutionDocument[] GetDocuments(string issueSignature);
    }
}
