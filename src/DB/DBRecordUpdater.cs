/*
 * Copies differences from a source object graph onto a target graph through reflection and records
 * what was touched in three sets: changed owners, added objects and removed objects. Properties
 * are matched by name. The primary key is skipped. Scalars and types marked AsJsonDb are copied. A
 * single complex property is swapped or synced recursively, depending on whether its key matches.
 * Collections are merged by position. Recursive calls share the same sets, and nothing clears
 * them, so one instance accumulates results over every Sync call made on it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Reflection;
using Framework.Utils;

namespace Framework.Core.DB
{
  public class DBRecordUpdater
  {
    public IEnumerable<object> Changed => _changed;

    public IEnumerable<object> Added => _added;

    public IEnumerable<object> Removed => _removed;

    /// <summary>
    /// A null source with a target records the target as removed; a source with a null target
    /// records the source as added; two nulls return false.
    /// </summary>
    public bool Sync(object srcObj, object trgObj)
    {
      if (srcObj == null)
      {
        if (trgObj != null)
        {
          _removed.Add(trgObj);
          return true;
        }
        return false;
      }
      if (trgObj == null)
      {
        if (srcObj != null)
        {
          _added.Add(srcObj);
          return true;
        }
        return false;
      }

      // The target's key property is found once and excluded below, so the target keeps its
      // identity.
      var pkInfoT = GetPrimaryKey(trgObj);
      var infoT   = trgObj.GetType();

      foreach (var infoS in srcObj.GetType().GetProperties())
      {
        // Matching is by name only; the source and target property types are not compared here.
        var tInfoT = infoT.GetProperty(infoS.Name);
        if (tInfoT == null)
          // Target don't containing source property !!!
          continue;
        if (pkInfoT != null && pkInfoT == tInfoT)
          // Skip PK sync
          continue;
        if (!infoS.CanWrite)
          // Read only property
          continue;
        if (infoS.SetMethod != null && infoS.SetMethod.GetParameters().Length != 1)
          // Incompatible setter (indexer?!?!?!??!?)
          continue;

        var valS = infoS.GetValue(srcObj);
        var valT = tInfoT.GetValue(trgObj);
        if (ObjComparer.IsEqual(valS, valT))
          continue;

        if (infoS.GetCustomAttribute<AsJsonDbAttribute>() != null ||
            infoS.PropertyType.GetCustomAttribute<AsJsonDbAttribute>() != null)
        {
          // A changed JSON-mapped value is rebuilt through a constructor of the property type that
          // takes the source value, so the target gets a new instance instead of the source's one;
          // a null source value clears the target.
          valT = valS != null ? Activator.CreateInstance(infoS.PropertyType, valS) : null;
          tInfoT.SetValue(trgObj, valT);
          _changed.Add(trgObj);
        }
        else if (infoS.PropertyType.IsValueType || infoS.PropertyType.IsPrimitive || infoS.PropertyType.IsEnum || infoS.PropertyType == typeof(Guid) || infoS.PropertyType == typeof(string))
        {
          // Enums, primitives and Guid are value types too, so this branch copies every value type
          // and string by assignment.
          tInfoT.SetValue(trgObj, valS);
          _changed.Add(trgObj);
        }
        else
        {
          // Collections are matched by position, not by key: item n of the source is compared with
          // item n of the target list. A null source collection removes every target item.
          if ((valS ?? valT) is IEnumerable and not string)
          {
            // A null source collection is treated as empty, so the trailing loop removes every
            // target item.
            var itS = ((IEnumerable) (valS ?? Array.Empty<object>())).GetEnumerator();
            if (valT is IList listT)
            {
              var itT      = 0;
              while (itS.MoveNext())
              {
                var itemS = itS.Current;
                var pkS   = GetPrimaryKeyValue(itemS);
                // Null items are allowed, but a non-null item must have a key property, either
                // [Key] or an int named id.
                if (itemS != null && pkS == null)
                  throw new InvalidDataException("Container item [" + infoS.Name + "] without PK");
                
                // With 3 source items and 1 target item, item 0 is compared and items 1 and 2 are
                // appended.
                if (itT >= listT.Count)
                  // Add new item
                {
                  listT.Add(itemS);
                  // An item counts as added only when its key is still default (0, null or empty
                  // string); an appended item that already has a key only marks the owner as
                  // changed.
                  if (itemS != null && IsDefaultPKValue(pkS))
                    _added.Add(itemS);
                  _changed.Add(trgObj);
                  ++itT;
                }
                else
                {
                  var itemT = listT[itT];
                  var pkT   = GetPrimaryKeyValue(itemT);
                  if (itemT != null && pkT == null)
                    throw new InvalidDataException("Container item [" + infoS.Name + "] without PK");

                  if (itemT == null)
                    // Reuse emptied row
                  {
                    listT[itT] = itemS;
                    if (itemS != null && IsDefaultPKValue(pkS))
                      _added.Add(itemS);
                    _changed.Add(trgObj);
                  }
                  else if (itemS == null)
                    // Unwanted row
                  {
                    listT[itT] = null;
                    _removed.Add(itemT);
                    _changed.Add(trgObj);
                  }
                  else
                  {
                    // Keys are compared as strings, so an int 5 and a string "5" count as the same
                    // key.
                    if (pkS?.ToString() != pkT?.ToString())
                    {
                      listT[itT] = itemS;
                      if (itemS != null && IsDefaultPKValue(pkS))
                        _added.Add(itemS);
                      if (itemT != null)
                        _removed.Add(itemT);
                      _changed.Add(trgObj);
                    }
                    else
                    {
                      // Same key: the existing target item is kept and updated in place, and any
                      // changes inside it are recorded against that item, not the owner.
                      Sync(itemS, itemT);
                    }
                  }

                  ++itT;
                }
              }

              // Leftover target items are removed. With 1 source item and 3 target items, two are
              // removed; RemoveAt shifts the list, so itT keeps pointing at the next leftover.
              while (itT < listT.Count)
              {
                if (listT[itT] != null)
                  _removed.Add(listT[itT]);
                listT.RemoveAt(itT);
                _changed.Add(trgObj);
              }
            }
            else if (valT == null)
            {
              // A missing target collection takes the source items.
              tInfoT.SetValue(trgObj, valS);
              // The target now holds the source's collection instance, and its items with default
              // keys are recorded as added.
              foreach (var itemS in (IEnumerable) valS!)
                if (itemS != null && IsDefaultPKValue(GetPrimaryKeyValue(itemS)))
                  _added.Add(itemS);
              _changed.Add(trgObj);
            }
            else
            {
              throw new NotImplementedException();
            }
          }
          else
          {
            // A single related object: either side being non-null requires a key property on it.
            var pkS = GetPrimaryKeyValue(valS);
            var pkT = GetPrimaryKeyValue(valT);
            if ((valS != null && pkS == null) || (valT != null && pkT == null))
            {
              throw new InvalidDataException("Complex property [" + infoS.Name + "] without PK");
            }

            if (valT == null)
            {
              tInfoT.SetValue(trgObj, valS);
              if (valS != null && IsDefaultPKValue(pkS))
                _added.Add(valS);
              _changed.Add(trgObj);
            }
            else if (valS == null)
            {
              tInfoT.SetValue(trgObj, null);
              _removed.Add(valT);
              _changed.Add(trgObj);
            }

            // Also runs after the null branches above. Keys that differ as strings replace the
            // reference and record the old object as removed, while equal keys recurse into the
            // existing target object.
            if (pkS?.ToString() != pkT?.ToString())
            {
              tInfoT.SetValue(trgObj, valS);
              if (valS != null && IsDefaultPKValue(pkS))
                _added.Add(valS);
              if (valT != null)
                _removed.Add(valT);
              _changed.Add(trgObj);
            }
            else
              Sync(valS, valT);
          }
        }
      }

      // The result reflects everything this instance has recorded so far, not only this call.
      return _changed.Any() || _added.Any() || _removed.Any();
    }

    /// <summary>
    /// [Key] takes precedence; otherwise an int property named "id" in any letter case is used, so
    /// a Guid or string Id without [Key] gives no key.
    /// </summary>
    PropertyInfo GetPrimaryKey(object dbObj)
    {
      if (dbObj == null)
        return null;
      
      var tInfo = dbObj.GetType().GetProperties()
                       .FirstOrDefault(x => x.GetCustomAttribute<KeyAttribute>() != null);
      if (tInfo != null)
        return tInfo;

      tInfo = dbObj.GetType().GetProperties()
                   .FirstOrDefault(x => x.PropertyType == typeof(int) && x.Name.Equals("id", StringComparison.OrdinalIgnoreCase));
      if (tInfo != null)
        return tInfo;

      return null;
    }

    object GetPrimaryKeyValue(object dbObj) => GetPrimaryKey(dbObj)?.GetValue(dbObj);

    /// <summary>
    /// Only int and string have a default besides null: 0 and null or empty. A Guid or long key
    /// counts as default only when it is null.
    /// </summary>
    bool IsDefaultPKValue(object valPK)
    {
           if (valPK is int valPKi) return valPKi == 0;
      else if (valPK is string valPKs) return string.IsNullOrEmpty(valPKs);
      else return valPK == null;
    }

    /// <summary>
    /// Hash sets keep each object once, even when it is recorded from several paths.
    /// </summary>
    private HashSet<object> _changed = new();
    private HashSet<object> _added   = new();
    private HashSet<object> _removed = new();
  }
}
