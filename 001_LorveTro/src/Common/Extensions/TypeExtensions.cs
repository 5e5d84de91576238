/*
 * Gathers the custom attributes on a property and on same-named public properties of every
 * interface its declaring type implements, because attributes on interface members are not
 * otherwise inherited.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace WG.Common.Extentions
{
  public static class TypeExtensions
  {
    public static object[] GetPublicCustomAttributes(this PropertyInfo property, bool inherit)
    {
      var type = property.DeclaringType;

      return new[] {type}
        .Concat(type.GetInterfaces())
        .SelectMany(interfaceType => interfaceType.GetProperties())
        .Where(prop => prop.Name == property.Name)
        .SelectMany(prop => prop.GetCustomAttributes(inherit)).ToArray();
    }
  }
}
