/*
 * Builds a query string immutably: the default value holds null, the first filter starts with '?'
 * and each later one joins with '&', so two filters give ?filters[a][$eq]=1&filters[b][$eq]=2.
 */
namespace Valvalix.HardwareAPI.Internal.Remote
{
    struct QueryString
    {
        private string str;

        QueryString(string str)
        {
            this.str = str;
        }

        private QueryString Append(string arg)
        {
            return new QueryString((str == null ? "?" : str + '&') + arg);
        }

        public QueryString FilterEqual<T>(string propertyName, T value)
        {
            return Append($"filters[{propertyName}][$eq]={value}");
        }

        public override string ToString() => str;
    }
}
