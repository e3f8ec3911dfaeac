/*
 * Declares entity types and their table names for DynamicDbContext, either through attributes on a
 * context class or through the DynamicDbTableProvider singleton. The provider stores the type and
 * name pairs and optional seed rows per type, and DynamicDbContext reads both when it builds its
 * model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace Framework.Core.DB
{
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public class DynamicDbTableAttribute : Attribute
  {
    public Type TypeInfo { get; set; }
    public string TableName { get; set; }

    public DynamicDbTableAttribute(Type typeInfo, string sTableName = null)
    {
      TypeInfo  = typeInfo;
      TableName = sTableName;
    }
  }

  public class DynamicDbTableProvider
  {
    /// <summary>
    /// Created lazily on first access without a lock.
    /// </summary>
    private static DynamicDbTableProvider _singleton;
    
    public static DynamicDbTableProvider Singleton
    {
      get
      {
        if (_singleton == null)
          _singleton = new();
        return _singleton;
      }
    }

    /// <summary>
    /// Pairs of entity type and table name; the name may be null.
    /// </summary>
    private List<(Type, string)> _types = new();
    public IEnumerable<(Type, string)> Types => _types;

    public Dictionary<Type, List<object>> SeedData { get; } = new();

    public static void Register<T>(string sName = null, params T[] initData)
      where T:class
    {
      Register(typeof(T), sName, initData);
    }

    public static void Register(Type typeInfo, string sName = null, params object[] initData)
    {
      if (typeInfo == null)
        throw new ArgumentException("Type not defined!");

      // Registering a type again with the same name does nothing, and its new seed data is
      // ignored; a different name throws.
      var type = Singleton._types.FirstOrDefault(obj => obj.Item1 == typeInfo);
      if (type.Item1 != null)
      {
        if (type.Item2 == sName)
          return;
        throw new ArgumentException($"Type {typeInfo.Name} already registered!");
      }

      Singleton._types.Add(new(typeInfo, sName));

      // With no seed arguments, the params array is empty and no seed entry is stored.
      if (initData.Any())
        Singleton.SeedData[typeInfo] = initData.ToList();
    }
  }
}
