/*
 * Reflection extension helpers. They read a member's declared type, read a field or property value
 * from an instance, and assign a property from a string by converting it with Convert.ChangeType.
 * Nullable<T> properties are unwrapped to T before the conversion.
 */
using System;
using System.Data;
using System.Reflection;

public static class MembersOverrides
{
    /// <summary>
    /// Events give their handler delegate type and methods their return type. Constructors, nested
    /// types and other member kinds throw ArgumentException.
    /// </summary>
    public static Type GetUnderlyingType(this MemberInfo member)
    {
        switch (member.MemberType)
        {
            case MemberTypes.Event:
                return ((EventInfo)member).EventHandlerType;
            case MemberTypes.Field:
                return ((FieldInfo)member).FieldType;
            case MemberTypes.Method:
                return ((MethodInfo)member).ReturnType;
            case MemberTypes.Property:
                return ((PropertyInfo)member).PropertyType;
            default:
                throw new ArgumentException
                (
                    "Input MemberInfo must be if type EventInfo, FieldInfo, MethodInfo, or PropertyInfo"
                );
        }
    }

    /// <summary>
    /// Only fields and properties are read here, and any other member kind throws. The null index
    /// argument suits non-indexed properties only.
    /// </summary>
    public static object GetUnderlyingValue(this MemberInfo member, object obj)
    {
        switch (member.MemberType)
        {
            case MemberTypes.Field:
                return ((FieldInfo)member).GetValue(obj);
            case MemberTypes.Property:
                return ((PropertyInfo)member).GetValue(obj, null);
            default:
                throw new ArgumentException
                (
                    "Input MemberInfo must be if type EventInfo, FieldInfo, MethodInfo, or PropertyInfo"
                );
        }
    }

    public static void SetPropertyValueFromString(this object target, string propertyName, string propertyValue)
    {
        // GetProperty returns null when no public property has this name, which makes the next
        // line throw NullReferenceException.
        var _prop = target.GetType().GetProperty(propertyName);
        var t = _prop.PropertyType;
        if (t.IsGenericType && t.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
        {
            // A null string on a nullable property clears it without any conversion.
            if (propertyValue == null)
            {
                _prop.SetValue(target, null, null);
                return;
            }
            else
            {
                // For example, an int? property becomes int here, so "42" converts to 42 and is
                // stored boxed into the int? property.
                t = new System.ComponentModel.NullableConverter(_prop.PropertyType).UnderlyingType;
            }
        }
        // Convert.ChangeType without a format provider parses with the current culture, so a value
        // such as "1.5" can parse differently under another culture.
        _prop.SetValue(target, Convert.ChangeType(propertyValue, t), null);

    }
}
