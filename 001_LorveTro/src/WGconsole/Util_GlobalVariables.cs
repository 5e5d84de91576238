/*
 * Six attributes that can only be placed on properties, each carrying no data, so the only thing
 * they tell reflection-based code is whether they are present on a given property.
 */
#pragma warning disable 1591

using System;
using System.Security.Cryptography;

namespace WGconsole
{
#pragma warning restore 1591
  /// <summary>
  /// Inherited = false means an overriding property in a derived class does not pick the attribute
  /// up from its base. AllowMultiple = false makes a second use on the same property a compile
  /// error. The same settings apply to the five attributes below.
  /// </summary>
  [global::System.AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
  sealed public class EnablePrevious : Attribute
  {
    public EnablePrevious() { }
  }
  
  [global::System.AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
  sealed public class DisableGenericIniModify : Attribute
  {
    public DisableGenericIniModify() { }
  }
  
  [global::System.AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
  sealed public class TempElement : Attribute
  {
    public TempElement() { }
  }
  
  [global::System.AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
  sealed public class SingleElement : Attribute
  {
    public SingleElement() { }
  }
  
  [global::System.AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
  sealed public class OnlyScrubIfNotSet : Attribute
  {
    public OnlyScrubIfNotSet() { }
  }
  
  [global::System.AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
  sealed public class IsEpisodeList : Attribute
  {
    public IsEpisodeList() { }
  }
}
