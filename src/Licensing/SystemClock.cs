/*
 * Supplies the real current UTC time for licence checks.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Unicode;

namespace RetailManager.Desktop.Licensing;

public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
