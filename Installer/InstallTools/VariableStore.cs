/*
 * Holds installer variables as one process-wide set of string pairs. The first read of Instance
 * creates the store and publishes its GetValue under the AppDomain data name PM_INST_GET_VARIABLE,
 * so code in the same domain can read variables through AppDomain.GetData without a reference to
 * this type. Reading a key that was never set gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace InstallTools
{
    public class VariableStore
    {
        private readonly Dictionary<string, string> _variables;
        private static VariableStore _instance;

        public static VariableStore Instance
        {
            get
            {
                // Creation and publishing happen together, so the published getter and Instance
                // always refer to the same store. Clear empties the store but leaves the getter
                // published.
                if (_instance == null)
                {
                    _instance = new VariableStore();
                    // Add PM_INST_GET_VARIABLE to the App Domain
                    SetAppDomainVariableGet(_instance);
                }
                return _instance;
            }
        }

        public string this[string key]
        {
            get
            {
                string value = null;
                if (_variables.ContainsKey(key))
                {
                    value = _variables[key];
                }
                
                return value;
            }
            set
            {
                // Adds a new key or overwrites an existing one; a null key makes the Dictionary
                // throw ArgumentNullException.
                if (!_variables.ContainsKey(key))
                {
                    _variables.Add(key, value);
                }
                _variables[key] = value;
            }
        }

        private VariableStore()
        {
            _variables = new Dictionary<string, string>();
        }

        public string GetValue(string key)
        {
            return this[key];
        }

        public IEnumerable<string> GetKeys()
        {
            // Keys are sorted with the default string comparer on each call, so the order does not
            // follow insertion.
            return _variables.Keys.OrderBy(i => i);
        }

        public void Clear()
        {
            _variables.Clear();
        }

        public int Count
        {
            get { return _variables.Count; }
        }

        private static void SetAppDomainVariableGet(VariableStore store)
        {
            // Make the variable getter available to the current app domain as PM_INST_GET_VARIABLE
            Func<string, string> variableGetFunc = store.GetValue;
            AppDomain.CurrentDomain.SetData("PM_INST_GET_VARIABLE", variableGetFunc);
        }
    }
}
