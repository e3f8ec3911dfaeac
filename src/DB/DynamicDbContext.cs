/*
 * Builds the EF Core model from entity types declared outside the context class. These come from
 * the DynamicDbTableProvider registrations and from DynamicDbTableAttribute on this context's
 * class and its base classes. Each type is mapped to a table and gets any registered seed data.
 * Afterwards, every entity type in the model has its AsJsonDb-marked properties given a JSON
 * conversion.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;

namespace Framework.Core.DB
{
  public class DynamicDbContext : DbContext
  {
    public DynamicDbContext(DbContextOptions options)
        : base(options)
    {
    }

    public DbSet<T> GetTbl<T>()
        where T : class
        => Set<T>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
      // Copied to a list so that types added from the attributes do not change the singleton's
      // registrations.
      var types = DynamicDbTableProvider.Singleton.Types.ToList();
      for (var tInfoC = GetType(); tInfoC != null; tInfoC = tInfoC.BaseType)
      {
        foreach (var attr in tInfoC.GetCustomAttributes<DynamicDbTableAttribute>())
        {
          var type = types.FirstOrDefault(obj => obj.Item1 == attr.TypeInfo);
          if (type.Item1 != null)
          {
            // The same type is allowed again only with the same table name; a null name and a
            // given name count as different and throw.
            if (type.Item2 != attr.TableName)
              throw new ArgumentException("Duplicate type registration " + type.Item1.Name + "!");
          }
          else
          {
            types.Add(new(attr.TypeInfo, attr.TableName));
          }
        }
      }
      
      foreach (var (type,name) in types)
      {
        var attrTbl   = type.GetCustomAttribute<System.ComponentModel.DataAnnotations.Schema.TableAttribute>();
        // The table name is the registered name, then the [Table] name, then the type name: a
        // class Order with [Table("Orders")] and no registered name maps to "Orders".
        var entityBld = modelBuilder.Entity(type).ToTable(name ?? attrTbl?.Name ?? type.Name);
        if (DynamicDbTableProvider.Singleton.SeedData.TryGetValue(type, out var seedData))
        {
          entityBld.HasData(seedData);
        }
      }
      
      // Runs after the loop above so that it sees every entity type in the model at this point,
      // not only the registered ones.
      var jsonTypes = modelBuilder.Model.GetEntityTypes().Select(x => x.ClrType);
      foreach (var tInfo in jsonTypes)
      {
        var jsonProps = tInfo.GetProperties()
                             .Where(x => x.GetCustomAttribute<AsJsonDbAttribute>() != null
                                      || x.PropertyType.GetCustomAttribute<AsJsonDbAttribute>() != null);
        if (!jsonProps.Any())
          continue;

        var entityBld = modelBuilder.Entity(tInfo);
        foreach (var propInfo in jsonProps)
          entityBld.Property(propInfo.Name).AsJsonDbConversion(propInfo.PropertyType);
      }
      
      // Called last, so a derived context's overrides can still change what was configured here.
      base.OnModelCreating(modelBuilder);
    }
  }
}
