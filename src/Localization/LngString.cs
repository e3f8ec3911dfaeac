/*
 * Holds one text in several languages as a culture-to-text map, with "en" as the culture of plain
 * strings. The class carries the AsJsonDb marker. Equality and hashing go by the map's contents,
 * not by reference.
 */
using Framework.Core.DB;
using System.Text.Json.Serialization;

namespace Framework.Core.Localization;

[AsJsonDb]
public class LngString {
    public string    Text => this["en"]!;                                             // Property ~ has one en-language for UI
    /// <summary>
    /// Takes the first entry in dictionary order. An empty map yields the default pair, whose null
    /// Value becomes an empty string.
    /// </summary>
    public string    FirstText => this.Items.FirstOrDefault().Value ?? String.Empty;
    /// <summary>
    /// The getter returns null for an absent culture despite the non-nullable type. Setting null
    /// removes the entry, and setting the current value changes nothing.
    /// </summary>
    public string    this[string sCulture] {
        get {
            string? str;
            Items.TryGetValue(sCulture, out str);
            return str!;
        }
        set {
            if (this[sCulture] == value)
                return;

            if (value != null)
                Items[sCulture] = value;
            else
                Items.Remove(sCulture);
        }
    }
    [JsonIgnore]
    public IEnumerable<string> Cultures => Items.Keys;

    public Dictionary<string, string>    Items { get; set; } = new();                             // Cultures

 // ~~~

    public LngString() {
    }
    /// <summary>
    /// Copies the map, so later edits to either instance do not affect the other.
    /// </summary>
    public LngString(LngString src) {
        this.Items = src.Items.ToDictionary(x => x.Key, x => x.Value);
    }
    public LngString(string str) {
        this.Items["en"] = str;
    }
    public LngString(string sCulture, string str) {
        Items[sCulture] = str;
    }

    /// <summary>
    /// Lets a plain string stand wherever a LngString is expected, stored as its "en" text.
    /// </summary>
    public static implicit operator LngString(string str)
        => new LngString(str);

    public override bool Equals(object? obj) {
        if (obj is not LngString x)
            return false;

        // Equal only when both maps have the same count and every pair of this map is found in the
        // other. For example, {en:"A"} against {en:"B"} is unequal.
        if (    (this.Items.Count != x.Items.Count)
            ||  this.Items.Except(x.Items).Any())
            return false;

        return true;
    }
    /// <summary>
    /// Hash of the key/value pairs regardless of order, so equal instances hash alike.
    /// </summary>
    public override int GetHashCode() {
        return Items.Aggregate(0, (nHash, x) => nHash ^ HashCode.Combine(x.Key, x.Value));
    }
}
