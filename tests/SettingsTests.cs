/*
 * Checks that DataModule declares exactly one settings context with a single declaration, which
 * binds the ConnectionStrings section into ConnectionStringsSettings. It also checks that the
 * declaration rejects empty names, names with ':' and null values, each with its own
 * ValidationException message.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using Ixvidor.Core;
using Xunit;

namespace Ixvidor.Data.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void ConfigureModule_declares_ConnectionStrings_that_bind_and_reject_bad_entries()
    {
        var builder = new ModuleBuilder();
        new DataModule().ConfigureModule(builder);
        var declaration = Assert.Single(Assert.Single(builder.Settings).GetSettingsDeclarations());

        using var valid = JsonDocument.Parse("""{"ConnectionStrings":{"Main":"Data Source=main.db","Audit":"Data Source=audit.db"}}""");
        var settings = Assert.IsType<ConnectionStringsSettings>(declaration.Bind(valid.RootElement));
        // Equal goes by the type's equality, so this passes only if both names map to the exact
        // strings from the JSON.
        Assert.Equal(new ConnectionStringsSettings { ["Main"] = "Data Source=main.db", ["Audit"] = "Data Source=audit.db" }, settings);

        // Each case replaces the whole ConnectionStrings object with one bad entry.
        foreach (var (section, message) in new[]
        {
            ("""{"":"x"}""", "ConnectionStrings names must not be empty or contain ':'."),
            ("""{"a:b":"x"}""", "ConnectionStrings names must not be empty or contain ':'."),
            ("""{"Audit":null}""", "ConnectionStrings:Audit must not be null."),
        })
        {
            // With $$, only the doubled braces interpolate, so the single braces stay literal
            // JSON.
            using var invalid = JsonDocument.Parse($$"""{"ConnectionStrings":{{section}}}""");
            Assert.Equal(message, Assert.Throws<ValidationException>(() => declaration.Bind(invalid.RootElement)).Message);
        }
    }
}
