/*
 * Declares the marker type C# needs for init-only setters and records.
 */
namespace System.Runtime.CompilerServices;

public class IsExternalInit
{
}
