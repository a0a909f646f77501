/*
 * Dictionary holding the DLL and method names; Result is a property, not a dictionary entry.
 */
using System.Collections.Generic;

namespace DorlaTor.Service.RasApi.Logging
{
    public class MethodCallLog : Dictionary<string, object>
    {
        public MethodCallLog(string dll, string method)
        {
            this["dll"] = dll;
            this["method"] = method;
        } 

        public object Result { get; set; }
    }
}
