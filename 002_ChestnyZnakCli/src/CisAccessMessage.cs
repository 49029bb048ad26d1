/*
 * Builds the text shown when an organisation may not check marking codes for a product group; the
 * heading constant is also the message's first line.
 */
namespace ChestnyZnakCli;

public static class CisAccessMessage {
    public const string Heading = "Нет доступа к проверке кодов";

    public static string Forbidden(string organisationName, string organisationInn, string group) {
        // A present name gives "name (ИНН x)"; otherwise a non-empty, all-digit value gets the ИНН
        // prefix, and anything else is shown as given.
        var organisation = !string.IsNullOrWhiteSpace(organisationName)
            ? $"{organisationName} (ИНН {organisationInn})"
            : organisationInn.All(char.IsAsciiDigit) && organisationInn.Length > 0
                ? $"ИНН {organisationInn}"
                : organisationInn;
        var checkedGroup = string.IsNullOrWhiteSpace(group) ? "выбранной группы товаров"
            : $"выбранной группы товаров «{ProductGroups.ToRu(group)}»";
        return $"{Heading}.{Environment.NewLine}" +
            $"У организации {organisation} нет полномочия проверять КИ {checkedGroup}.";
    }
}
