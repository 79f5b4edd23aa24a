/*
 * Exposes a nullable Uid and an async fetch of an ID token that may be null.
 */
using System.Threading.Tasks;

namespace PyStudio.Services.Interfaces;

public interface IPyExamAuthService
{
    string? Uid { get; }

    Task<string?> GetIdTokenAsync();
}
