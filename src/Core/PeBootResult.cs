/*
 * Carries two string identifiers as public fields, each starting as an empty string.
 */
namespace ValriNo.Core
{
    public class PeBootResult
    {
        public string PeGuid = "";
        public string SdiGuid = "";
    }
}
