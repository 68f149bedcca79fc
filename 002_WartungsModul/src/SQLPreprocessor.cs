/*
 * Prefixes every DbUp script with a switch to the y42_admins role.
 */
using DbUp.Engine;

namespace WartungsModul
{
    class SQLPreprocessor
         : IScriptPreprocessor
    {
        public string Process(string contents)
        {
            return "set ROLE y42_admins;\n" + contents;
        }
    }
}
