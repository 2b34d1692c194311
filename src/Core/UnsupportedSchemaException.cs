/*
 * Thrown by history loading when the file's schema number differs from the supported Schema.
 */
namespace VikingCodex.Core;

public sealed class UnsupportedSchemaException : Exception
{
    public UnsupportedSchemaException() : base("History schema is newer than this plugin; refusing downgrade") {}
}
