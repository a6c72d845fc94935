using System;

namespace IxdeLor.Services;

/// <summary>A wire rename or edit that would break the one-wire-per-id rule; the message says why.</summary>
public sealed class WireIdentityException : InvalidOperationException
{
    public WireIdentityException(string message) : base(message) { }
}
