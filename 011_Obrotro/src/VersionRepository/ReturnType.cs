/*
 * Output formats a result can be produced in: XML or JSON.
 */
namespace Obrotro.VersionRepository
{
    public enum ReturnType
    {
        xmlDocument = 0,
        jsonDocument = 1
    }
}
