/*
 * Extension methods that convert enum values to and from text. The text is a field's
 * DescriptionAttribute Description when one is present and the field name otherwise, so
 * GetValueFromDescription reverses GetDescription.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace ZooAdmin
{
  public static class EnumHelpers
  {
    public static string GetDescription(this Enum value)
    {
      // The value must equal a named member, since its ToString result is used to look up the
      // field that carries the attribute.
      DescriptionAttribute[] attributes = value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];
      
      if (attributes == null)
      {
        return string.Empty;
      }
      if (attributes.Length == 0)
      {
        // A field without a Description attribute falls back to its own name, which matches the
        // name branch in GetValueFromDescription.
        return value.ToString();
      }

      return attributes[0].Description;
    }

    public static T GetValueFromDescription<T>(this string description)
    {
      var type = typeof(T);
      if (!type.IsEnum)
      {
        // A non-enum T is rejected before any fields are scanned.
        throw new InvalidOperationException();
      }


      foreach (var field in type.GetFields())
      {
        if (Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) is DescriptionAttribute attribute)
        {
          // A field with a description matches only by that text and never by its name, and the
          // first match found is returned.
          if (attribute.Description == description)
          {
            return (T)field.GetValue(null);
          }
        }
        else
        {
          if (field.Name == description)
          {
            return (T)field.GetValue(null);
          }
        }
      }

      // Reached when no field's description or name equals the given text.
      throw new ArgumentException($"Description attribute is not of type {typeof(T).ToString()}.");
    }
  }

}
