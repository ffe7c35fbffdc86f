/*
 * Holds the ConnectionStrings section as a name-to-string dictionary and rejects it when any entry
 * has an empty or whitespace name, a name containing ':', or a null value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Confio;

namespace Ixvidor.Data;

/// <summary>
/// Connection strings configured at the <c>ConnectionStrings</c> settings section.
/// </summary>
[SettingsSection("ConnectionStrings")]
public sealed class ConnectionStringsSettings : Dictionary<string, string>, IValidatableSettings
{
    public void Validate()
    {
        // Stops at the first bad entry; a ':' inside a name would make the reported
        // ConnectionStrings:name path ambiguous.
        foreach ((string name, string? value) in this)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Contains(':'))
            {
                throw new ValidationException("ConnectionStrings names must not be empty or contain ':'.");
            }

            if (value is null)
            {
                throw new ValidationException($"ConnectionStrings:{name} must not be null.");
            }
        }
    }
}
