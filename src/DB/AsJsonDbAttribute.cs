/*
 * Empty marker attribute that may be placed on classes or properties.
 */
using System;

namespace Framework.Core.DB;

[System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Property)]
public class AsJsonDbAttribute : System.Attribute {
}
