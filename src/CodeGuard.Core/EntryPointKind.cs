/*
 * Three entry point kinds; Controller, valued zero, is the default.
 */
namespace CodeGuard.Core;

public enum EntryPointKind
{
    Controller,
    BackgroundService,
    MinimalApiEndpoint
}
