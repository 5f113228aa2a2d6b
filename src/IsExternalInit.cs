namespace System.Runtime.CompilerServices;

/// <summary>
/// Records need this type to compile for .NET Framework, which does not declare it.
/// </summary>
static class IsExternalInit
{
}
