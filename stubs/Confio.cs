/*
 * Stand-in for the settings library Confio, which no registry serves: only the members that
 * Ixvidor.Data and the example host call. A declaration binds its section of the app's settings
 * JSON through the declaring context and validates the result.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Confio;

[AttributeUsage(AttributeTargets.Class)]
public sealed class SettingsSectionAttribute : Attribute
{
    public SettingsSectionAttribute(string section)
    {
    }
}

public interface IValidatableSettings
{
    void Validate();
}

public interface ISettingsContext
{
    IReadOnlyList<SettingsDeclaration> GetSettingsDeclarations();
}

public sealed class ProtectedMember;

public sealed class SettingsDeclaration
{
    private readonly JsonSerializerContext context;
    private readonly string section;
    private readonly Func<Type, object?> factory;

    private SettingsDeclaration(Type type, JsonSerializerContext context, string section, Func<Type, object?> factory)
    {
        Type = type;
        this.context = context;
        this.section = section;
        this.factory = factory;
    }

    public Type Type { get; }

    public static SettingsDeclaration Create<T>(JsonSerializerContext context, string section, Func<Type, object?> factory, ProtectedMember[] protectedMembers) =>
        new(typeof(T), context, section, factory);

    /// <summary>
    /// Reads this section of <paramref name="settings"/>, or takes the factory's object when the
    /// section is absent, and validates it.
    /// </summary>
    public object? Bind(JsonElement settings)
    {
        object? value = settings.TryGetProperty(section, out JsonElement element)
            ? element.Deserialize(context.GetTypeInfo(Type) ?? throw new InvalidOperationException($"No JSON contract for {Type}."))
            : factory(Type);
        (value as IValidatableSettings)?.Validate();
        return value;
    }
}
