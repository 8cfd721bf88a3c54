/*
 * Subclasses supply GetValue, and both Value and ToString call it again on each access.
 */
namespace SDKScan.Core.Tree
{
    public abstract class NodeAttr
    {
        public abstract string GetValue();
        public string Value => GetValue();

        public override string ToString()
        {
            return Value;
        }
    }
}
