/*
 * Three service lifetimes: Transient zero, Scoped one, Singleton two.
 */
namespace CodeGuard.Core;

public enum ServiceLifetime
{
    Transient,
    Scoped,
    Singleton
}
