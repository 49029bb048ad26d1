/*
 * An immutable record holding one product draft attribute: id, name, value, value type and flags.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace ChestnyZnakCli;

public sealed record ProductDraftAttribute(
    int AttributeId, string Name, string Value, string ValueType, bool Required, bool Multiplicity = false);
