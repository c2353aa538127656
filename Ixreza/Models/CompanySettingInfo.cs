/*
 * Holds one company setting as a name and value string pair.
 */
namespace Ixreza.Models
{
    public class CompanySettingInfo
    {
        public string name;
        public string value;
    }
}
