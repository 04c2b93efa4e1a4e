/*
 * Wraps a tenant name string, which ToString returns unchanged; the value is not checked.
 */
namespace LandeRen.Foundation.Common
{
    public class TenantId
    {
        public TenantId(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString()
        {
            return Value;
        }
    }
}
