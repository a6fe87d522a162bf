/*
 * Internal configuration base class that has nothing but a public parameterless constructor.
 */
namespace mibelia.Configuration
{
    internal class MIBELIABeamerConfigBase
    {
        public MIBELIABeamerConfigBase() { }
    }
}
