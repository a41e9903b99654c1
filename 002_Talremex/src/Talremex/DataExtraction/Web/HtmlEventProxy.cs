using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using mshtml;

namespace Talremex.DataExtraction.Web
{
    /// <summary>
    /// Binds a .NET handler to a DOM event of a page element (attachEvent). The page calls the
    /// object it was given through its default member (DISPID 0), which runs the handler.
    /// </summary>
    [ComVisible(true)]
    public class HtmlEventProxy : IReflect
    {
        private readonly Func<object, EventArgs, object> eventHandler;
        private readonly IReflect typeIReflectImplementation;

        private HtmlEventProxy(Func<object, EventArgs, object> _eventHandler)
        {
            eventHandler = _eventHandler;
            typeIReflectImplementation = typeof(HtmlEventProxy);
        }

        /// <summary>
        /// Attaches the handler to the element's event (e.g. "onclick") and returns the proxy.
        /// </summary>
        public static HtmlEventProxy Create(string eventName, IHTMLElement2 htmlElement, Func<object, EventArgs, object> eventHandler)
        {
            HtmlEventProxy proxy = new HtmlEventProxy(eventHandler);
            htmlElement.attachEvent(eventName, proxy);
            return proxy;
        }

        #region IReflect
        public FieldInfo GetField(string name, BindingFlags bindingAttr) { return typeIReflectImplementation.GetField(name, bindingAttr); }
        public FieldInfo[] GetFields(BindingFlags bindingAttr) { return typeIReflectImplementation.GetFields(bindingAttr); }
        public MemberInfo[] GetMember(string name, BindingFlags bindingAttr) { return typeIReflectImplementation.GetMember(name, bindingAttr); }
        public MemberInfo[] GetMembers(BindingFlags bindingAttr) { return typeIReflectImplementation.GetMembers(bindingAttr); }
        public MethodInfo GetMethod(string name, BindingFlags bindingAttr) { return typeIReflectImplementation.GetMethod(name, bindingAttr); }
        public MethodInfo GetMethod(string name, BindingFlags bindingAttr, Binder binder, Type[] types, ParameterModifier[] modifiers) { return typeIReflectImplementation.GetMethod(name, bindingAttr, binder, types, modifiers); }
        public MethodInfo[] GetMethods(BindingFlags bindingAttr) { return typeIReflectImplementation.GetMethods(bindingAttr); }
        public PropertyInfo[] GetProperties(BindingFlags bindingAttr) { return typeIReflectImplementation.GetProperties(bindingAttr); }
        public PropertyInfo GetProperty(string name, BindingFlags bindingAttr) { return typeIReflectImplementation.GetProperty(name, bindingAttr); }
        public PropertyInfo GetProperty(string name, BindingFlags bindingAttr, Binder binder, Type returnType, Type[] types, ParameterModifier[] modifiers) { return typeIReflectImplementation.GetProperty(name, bindingAttr, binder, returnType, types, modifiers); }
        public Type UnderlyingSystemType { get { return typeIReflectImplementation.UnderlyingSystemType; } }

        public object InvokeMember(string name, BindingFlags invokeAttr, Binder binder, object target, object[] args, ParameterModifier[] modifiers, CultureInfo culture, string[] namedParameters)
        {
            // the page calls the event handler object through its default member
            if (name == "[DISPID=0]")
            {
                if (eventHandler != null)
                    return eventHandler(this, EventArgs.Empty);
                return null;
            }
            return typeIReflectImplementation.InvokeMember(name, invokeAttr, binder, target, args, modifiers, culture, namedParameters);
        }
        #endregion
    }
}
