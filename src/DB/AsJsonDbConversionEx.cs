/*
 * Configures an EF Core property so its value is stored as a JSON string column.
 * AsJsonDbConversion uses reflection to close the private generic helpers over the property's
 * runtime type. It turns each helper into a typed lambda expression and passes these to
 * ValueConverter and ValueComparer constructors. Conversion, equality, hashing and change-tracking
 * snapshots all go through the same JSON serialization. Because of this, two values count as equal
 * exactly when their JSON text matches.
 */
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Newtonsoft.Json;
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Framework.Core.DB;

public static class AsJsonDbConversionEx {
    /// <summary>
    /// With TypeNameHandling.All, every object written carries "$type" metadata, and that metadata
    /// is part of the text that IsEqual and HashCode compare.
    /// </summary>
    static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings {
        TypeNameHandling = TypeNameHandling.All
    };

    // Stored "$type" metadata is read over, the declared property type decides what is created
    static readonly JsonSerializerSettings JsonReadSettings = new JsonSerializerSettings {
        TypeNameHandling = TypeNameHandling.None
    };

    /// <summary>
    /// propType must be a class with a public parameterless constructor, because Deserialize and
    /// Snapshot constrain T that way. Any other type makes MakeGenericMethod throw.
    /// </summary>
    public static PropertyBuilder AsJsonDbConversion(this PropertyBuilder builder, System.Type propType) {
        Type tConvertType = typeof(ValueConverter<,>).MakeGenericType(propType, typeof(string));
        // The arguments are the to-column expression, the from-column expression and null for
        // mapping hints, matching ValueConverter<TModel,TProvider>'s constructor.
        ValueConverter converter = (ValueConverter)Activator.CreateInstance(
                                                                tConvertType,
                                                                BuildDelegateOf("Serialize", propType),
                                                                BuildDelegateOf("Deserialize", propType),
                                                                null)!;
        Type tComparerType = typeof(ValueComparer<>).MakeGenericType(propType);
        // The three arguments are the equality, hash and snapshot expressions, in the order
        // ValueComparer<T>'s constructor expects.
        ValueComparer comparer = (ValueComparer)Activator.CreateInstance(
                                                                tComparerType,
                                                                BuildDelegateOf("IsEqual", propType),
                                                                BuildDelegateOf("HashCode", propType),
                                                                BuildDelegateOf("Snapshot", propType))!;
        builder.HasConversion(converter, comparer);
        return builder;
    }

    /// <summary>
    /// Returns a LambdaExpression typed as Func&lt;...&gt;, which is what the converter and
    /// comparer constructors accept. It comes back as object because it only travels through
    /// Activator's argument array.
    /// </summary>
    static object BuildDelegateOf(string sMethod, Type typeInfo) {
        MethodInfo mi = typeof(AsJsonDbConversionEx)
                            .GetMethod(
                sMethod,
                BindingFlags.NonPublic | BindingFlags.Static)!
                            .MakeGenericMethod(typeInfo);

        // Parameter types followed by the return type give the Func type arguments. For example,
        // Serialize<Foo> gives [Foo, string], so Func<Foo,string>, and IsEqual<Foo> gives [Foo,
        // Foo, bool], so Func<Foo,Foo,bool>.
        Type[] types = mi.GetParameters().Select(x => x.ParameterType)
                         .Concat([mi.ReturnType])
                         .ToArray(); 
        Type delegateType;
        switch (types.Length) {
        case 2:
            delegateType = typeof(Func<,>).MakeGenericType(types);
            var param1 = Expression.Parameter(types[0], "x");
            var call  = Expression.Call(mi, param1);
            return Expression.Lambda(delegateType, call, param1);

        case 3:
            delegateType = typeof(Func<,,>).MakeGenericType(types);
            var param2_0 = Expression.Parameter(types[0], "x");
            var param2_1 = Expression.Parameter(types[1], "y");
            var call2 = Expression.Call(mi, param2_0, param2_1);
            return Expression.Lambda(delegateType, call2, param2_0, param2_1);

        // Every helper here takes one or two parameters, so only those arities are built.
        default: throw new ArgumentException();
        }
    }

    static string Serialize<T>(T x) 
        => JsonConvert.SerializeObject(x, JsonSettings);

    /// <summary>
    /// Reading never yields null: an empty or null column, or the JSON literal null, gives a fresh
    /// new T().
    /// </summary>
    static T Deserialize<T>(string strm) where T : class, new() {
        if (!string.IsNullOrEmpty(strm)) {
            T? x = JsonConvert.DeserializeObject<T>(strm, JsonReadSettings);
            if (x == null) {
                x = new T();
            }
            return x;
        }
        else
            return new T();
    }

    static bool   IsEqual<T>(T x, T y) 
        => Serialize(x) == Serialize(y);

    static int    HashCode<T>(T x) 
        => (x != null) ? Serialize(x).GetHashCode() : 0;

    /// <summary>
    /// Deep copy by JSON round trip. A null original serializes to "null" and so comes back as new
    /// T(), not null.
    /// </summary>
    static T      Snapshot<T>(T x) where T : class, new()
        => Deserialize<T>(Serialize(x));
}
