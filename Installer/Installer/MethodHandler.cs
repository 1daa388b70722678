/*
 * Runs methods named by XML elements, using reflection on an assembly and class given by the
 * element's Library and Class attributes. For an instance call, ExecuteMethod hands the element to
 * RunMethod, which loads the assembly and creates the instance through PrepareInstance only when
 * needed. InvokeElementMethod then maps child elements onto the method's parameters by name and
 * invokes it. The loaded assembly, type and instance are kept in fields between calls, so
 * consecutive elements naming the same class run against one object. RunStaticMethod is a
 * separate, stateless path for public static methods whose arguments come from a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Linq;
using Installer.InstallerUtil;

namespace Installer
{
    public class MethodHandler
    {
        /// <summary>
        /// Holds the variables used to resolve parameter values; a fresh XmlVariableLookup is built
        /// over it on every call, so it reflects values written through UpdateGlobalVariable.
        /// </summary>
        private readonly XElement _brokerElement;
        /// <summary>
        /// The assembly, type and instance loaded for _libName and _className; RunMethod reloads
        /// them when either name changes.
        /// </summary>
        private Assembly _currentAsm;
        private Type _currType;
        private object _currInstance;
        private string _libName;
        private string _className;

        public MethodHandler(XElement brokerElement)
        {
            _brokerElement = brokerElement;
            _currentAsm = null;
            _currType = null;
            _currInstance = null;
            _libName = null;
            _className = null;
        }

        /// <summary>
        /// Returns null for a null element, and false for any exception that escapes RunMethod. A
        /// missing Library or Class attribute throws before RunMethod's own try block, so it ends
        /// up here as false rather than null.
        /// </summary>
        public object ExecuteMethod(XElement attachedXElement)
        {
            if (attachedXElement == null)
            {
                return null;
            }

            try
            {
                return RunMethod(attachedXElement);
            }
            catch (Exception e)
            {
                GlobalLog.Log(GlobalLog.LogLevel.Error, "Exception in Execute Method: \r\n" + e.Message,
                    attachedXElement);
                return false;
            }
        }

        /// <summary>
        /// Accepts only public instance methods, because InvokeElementMethod always calls through
        /// _currInstance.
        /// </summary>
        private static bool CheckMethod(MethodInfo method)
        {
            if (method == null)
            {
                // not found
                GlobalLog.Log(GlobalLog.LogLevel.Error, "Method is null.", "test");
                return false;
            }
            if (!method.IsPublic)
            {
                GlobalLog.Log(GlobalLog.LogLevel.Error, "Method is not public.", "test");
                return false;
            }
            if (method.IsStatic)
            {
                GlobalLog.Log(GlobalLog.LogLevel.Error, "Method is static.", "test");
                return false;
            }
            return true;
        }

        private object RunMethod(XElement attachedXElement)
        {
            var hasLibOrClassChanged = false;
            // Built per call from the broker element, so globals written since the last call are
            // visible to this one.
            var xmlVariableLookup = new XmlVariableLookup(_brokerElement);
            var libraryName = GetLibraryName(attachedXElement);
            var className = GetClassName(attachedXElement);
            // The assembly, type and instance are cached, and are reloaded only when Library or
            // Class differs from the previous call, or when the previous load failed; calls to the
            // same class share one instance and its state.
            if (_libName != libraryName || _className != className || _currInstance == null)
                hasLibOrClassChanged = true;
            _libName = libraryName;
            _className = className;
            // The element's own name is the name of the method to call.
            var method = attachedXElement.Name.ToString();

            try
            {
                if (hasLibOrClassChanged)
                {
                    // A failed load leaves no instance, so the next call with the same names
                    // loads again.
                    if (!PrepareInstance(attachedXElement, xmlVariableLookup))
                        return null;
                }
                return InvokeElementMethod(attachedXElement, xmlVariableLookup);
            }
            catch (Exception e)
            {
                // The full exception text is logged; reflection wraps errors thrown inside the
                // invoked method as inner exceptions, which is why those are appended separately.
                var errorMsgTemp = string.Format("MethodHandler encountered a problem while calling '{0}.{1}': {2} ",
                    _className, method, e);
                if (e.InnerException != null)
                {
                    errorMsgTemp = string.Format("{0}\nInner Exception Details: {1}", errorMsgTemp, e.InnerException);
                }
                GlobalLog.Log(this, GlobalLog.LogLevel.Error, errorMsgTemp, attachedXElement);
                return null;
            }
        }

        /// <summary>
        /// Builds the argument array in the order of the method's declared parameters, with each
        /// value taken from the child element whose name matches that parameter's name. Returns
        /// null when a child is missing, and true when the method returns void.
        /// </summary>
        private object InvokeElementMethod(XElement attachedXElement,
            XmlVariableLookup xmlVariableLookup)
        {
            // Method - with parameters
            var method = attachedXElement.Name.ToString();
            // Type.GetMethod by name throws AmbiguousMatchException for overloaded methods;
            // RunMethod logs that and returns null.
            var methodInfo = _currType.GetMethod(method);
            if (!CheckMethod(methodInfo))
            {
                // failed check
                GlobalLog.Log(this, GlobalLog.LogLevel.Error,
                    "CheckMethod returned false; the function called does not exist, is not public or is a static function.",
                    attachedXElement);
                return null;
            }
            var parameterInfo = methodInfo.GetParameters();
            var args = new object[parameterInfo.Length];
            var idx = 0;
            object retObj;
            foreach (var info in parameterInfo)
            {
                var param = attachedXElement.Element(info.Name);
                if (param == null)
                {
                    GlobalLog.Log(this, GlobalLog.LogLevel.Error, "Trying to find tag <" + info.Name + "> in RequestXml (see attachment) but failed", attachedXElement);
                    return null;
                }
                // Variables are resolved first and environment variables expanded afterwards, so a
                // resolved value containing something like %TEMP% is also expanded.
                var replacedValue = Environment.ExpandEnvironmentVariables(xmlVariableLookup.ResolveVariable(param.Value));
                args[idx] = ConvertType(replacedValue, info.ParameterType);
                idx++;
            }
            retObj = methodInfo.Invoke(_currInstance, args);
            // Void methods report true so callers can tell a completed call apart from the null
            // returned on failure.
            if (methodInfo.ReturnType == typeof(void)) retObj = true;
            return retObj;
        }

        /// <summary>
        /// Clears the instance first, so a failure at any step leaves _currInstance null and
        /// RunMethod reloads on the next call. The library name may itself be a variable and is
        /// resolved before loading.
        /// </summary>
        private bool PrepareInstance(XElement attachedXElement,
            XmlVariableLookup xmlVariableLookup)
        {
            _currInstance = null;
            _currentAsm = Assembly.Load(xmlVariableLookup.ResolveVariable(_libName));
            if (_currentAsm == null)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error,
                    "Cannot load DLL name " + _libName + ", attach runMethod param XML",
                    attachedXElement);
                return false;
            }
            _currType = _currentAsm.GetType(_className);
            if (_currType == null)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error,
                    "Cannot get ClassName " + _className + ", attach runMethod param XML",
                    attachedXElement);
                return false;
            }
            // Activator.CreateInstance needs a public parameterless constructor; without one it
            // throws, and RunMethod logs the error and returns null.
            _currInstance = Activator.CreateInstance(_currType);
            if (_currInstance == null)
            {
                GlobalLog.Log(this, GlobalLog.LogLevel.Error,
                    "Cannot create instance, attach runMethod param XML",
                    attachedXElement);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Loads the assembly on every call, with no caching. Every parameter of the method needs
        /// an entry in the dictionary under its exact parameter name. Any failure is logged and
        /// returns null; a void method returns true.
        /// </summary>
        public static object RunStaticMethod(string libName, string className, string methodName, Dictionary<string, object> parameters)
        {
            try
            {
                var currentAsm = Assembly.Load(libName);
                if (currentAsm == null)
                {
                    GlobalLog.Log(GlobalLog.LogLevel.Error, "Cannot load DLL name " + libName);
                    return null;
                }
                var currType = currentAsm.GetType(className);
                if (currType == null)
                {
                    GlobalLog.Log(GlobalLog.LogLevel.Error, "Cannot get ClassName " + className);
                    return null;
                }
                var method = currType.GetMethod(methodName);
                if (!method.IsPublic || !method.IsStatic)
                {
                    GlobalLog.Log(GlobalLog.LogLevel.Error, "The method called " + methodName + " does not exist, is not public or is not static.");
                    return null;
                }
                var parameterInfo = method.GetParameters();
                var args = new object[parameterInfo.Length];
                var idx = 0;
                object retObj;
                foreach (var info in parameterInfo)
                {
                    object value;
                    if (!parameters.TryGetValue(info.Name, out value))
                    {
                        GlobalLog.Log(GlobalLog.LogLevel.Error, "No value for parameter " + info.Name);
                        return null;
                    }

                    // Dictionary values are passed as they are, with no ConvertType step, so they
                    // must already have the parameter's type.
                    args[idx] = value;
                    idx++;
                }
                retObj = method.Invoke(null, args);
                if (method.ReturnType == typeof(void)) retObj = true;
                return retObj;
            }
            catch (Exception e)
            {
                var errorMsgTemp = string.Format("RunStaticMethod encountered a problem while calling '{0}.{1}': {2} ", className, methodName, e);
                if (e.InnerException != null)
                {
                    errorMsgTemp = string.Format("{0}\nInner Exception Details: {1}", errorMsgTemp, e.InnerException);
                }
                GlobalLog.Log(GlobalLog.LogLevel.Error, errorMsgTemp);
                return null;
            }
        }

        /// <summary>
        /// Only bool and int parameters are converted; every other type receives the string. For
        /// example, "True" becomes true and "42" becomes 42. "abc" for an int fails, is logged, and
        /// is passed on as a string, after which Invoke throws and RunMethod returns null.
        /// </summary>
        private static object ConvertType(string value, Type paramType)
        {
            try
            {
                if (paramType == typeof(bool))
                    return Convert.ToBoolean(value);
                if (paramType == typeof(int))
                    return Convert.ToInt32(value);
            }
            catch (Exception e)
            {
                GlobalLog.LogError(e, "ConvertType encountered a problem");
                return value;
            }
            return value;
        }

        /// <summary>
        /// Writes the value into the broker element's XML, so later calls resolve it as a variable.
        /// </summary>
        public void UpdateGlobalVariable(string globalVarName, object retVal)
        {
            var xmlVariableLookup = new XmlVariableLookup(_brokerElement);
            xmlVariableLookup.UpdateGlobalVariable(globalVarName, retVal);
        }

        /// <summary>
        /// Throws when the attribute is missing; GetClassName below does the same for Class.
        /// </summary>
        private static string GetLibraryName(XElement methodElement)
        {
            var libraryAttribute = methodElement.Attribute("Library");
            if (libraryAttribute == null)
            {
                throw new InvalidOperationException(string.Format("Could not determine a library for method element: {0}", methodElement));
            }
            return libraryAttribute.Value;
        }

        private static string GetClassName(XElement methodElement)
        {
            var classAttribute = methodElement.Attribute("Class");
            if (classAttribute == null)
            {
                throw new InvalidOperationException(string.Format("Could not determine a class for method element: {0}", methodElement));
            }
            return classAttribute.Value;
        }
    }
}
