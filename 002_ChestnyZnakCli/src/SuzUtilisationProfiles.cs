/*
 * Turns a product group and utilisation type into a Profile of allowed order attributes. It then
 * builds the SUZ order attribute dictionary from user Inputs and checks the marking codes sent
 * with the order. Get normalises both keys and picks a profile from NormalProfiles when the type
 * is Bt.VvodVOborot, or from SpecialProfiles for any other type. Build, ValidateCodes and Describe
 * then read that profile's flags. Every rule failure surfaces as an InvalidOperationException with
 * a Russian message. IndustryCodeError and LabelCode inspect code strings split on the 0x1D
 * character, and only the Radio, RadioOptical and Optoelectronics groups get that check.
 */
using System.Text.RegularExpressions;

namespace ChestnyZnakCli;

public static class SuzUtilisationProfiles
{
    /// <summary>
    /// AllowedAttributes is the whitelist that Build consults through Allows before writing most
    /// keys. ParticipantRequired makes Build throw when no participant was written.
    /// CompositeCodesRequired makes ValidateCodes reject codes without the 0x1E character.
    /// ProductionDateTime switches the production date from a plain date to a date-time with
    /// offset.
    /// </summary>
    public sealed record Profile(string ProductGroup, string UtilisationType,
        IReadOnlySet<string> AllowedAttributes, bool ParticipantRequired = false,
        bool CompositeCodesRequired = false, string? ExpirationAttribute = null,
        bool ProductionDateTime = false)
    {
        /// <summary>
        /// Lookup uses whatever comparer the set was built with, which is ordinal for every profile
        /// made through Fields, so attribute names are case-sensitive.
        /// </summary>
        public bool Allows(string name) => AllowedAttributes.Contains(name);
        public bool AllowsProductionDate => Allows(Attr.ProductionDate);
        /// <summary>
        /// True only when the profile names an expiration attribute and that same name is also in
        /// the whitelist, so Shoes, whose list lacks its ExpirationDate attribute, reports false
        /// here.
        /// </summary>
        public bool AllowsExpirationDate => ExpirationAttribute is not null && Allows(ExpirationAttribute);
    }
    /// <summary>
    /// Raw user values for one order; Build trims the strings itself and decides from the profile
    /// which of them are used.
    /// </summary>
    public sealed record Inputs(DateTime? ProductionDate, DateTime? ExpirationDate, string ParticipantId,
        string Kpp, string FiasId, string SeriesNumber, string BatchNumber, string? AlcoholVolume, string DocumentSource,
        string DocumentNumber, DateTime? DocumentDate);

    private enum DateValueFormat { DateOnly, DateTimeOffset }

    private static HashSet<string> Fields(params string[] values)
        => new(values, StringComparer.Ordinal);
    /// <summary>
    /// Every profile made here has type Bt.VvodVOborot and no participant or composite-code
    /// requirement. The field list is a space-separated string, so a single name such as
    /// Attr.ProductionDate yields a one-element set.
    /// </summary>
    private static Profile Normal(string group, string fields, string? expiration = null,
        bool productionDateTime = false)
        => new(group, Bt.VvodVOborot, Fields(fields.Split(' ', StringSplitOptions.RemoveEmptyEntries)),
            ExpirationAttribute: expiration, ProductionDateTime: productionDateTime);

    /// <summary>
    /// Keyed by group alone, because all of these profiles share the normal utilisation type. Get
    /// looks up here only when the requested type is Bt.VvodVOborot.
    /// </summary>
    private static readonly Dictionary<string, Profile> NormalProfiles = new(StringComparer.Ordinal)
    {
        [Gr.MedicalProducts] = Normal(Gr.MedicalProducts, $"{Attr.ProductionDate} {Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.FreeDocument}", productionDateTime: true),
        [Gr.Wheelchairs] = Normal(Gr.Wheelchairs, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.ShelfLifeDate} {Attr.FreeDocument}", Attr.ShelfLifeDate),
        [Gr.Milk] = Normal(Gr.Milk, $"{Attr.ProductionDate} {Attr.Participant} {Attr.FreeDocument}", Attr.ExpirationDate, productionDateTime: true),
        [Gr.MedicalPurpose] = Normal(Gr.MedicalPurpose, $"{Attr.ProductionDate} {Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.FreeDocument}", productionDateTime: true),
        [Gr.Shoes] = Normal(Gr.Shoes, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.OptImpV193] = Normal(Gr.OptImpV193, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.ExpirationDate} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.OralCigarettes] = Normal(Gr.OralCigarettes, $"{Attr.ProductionDate} {Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.FreeDocument}", productionDateTime: true),
        [Gr.Tires] = Normal(Gr.Tires, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.PersonalProtection] = Normal(Gr.PersonalProtection, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.MedicalPositioning] = Normal(Gr.MedicalPositioning, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.MedicalTechnologies] = Normal(Gr.MedicalTechnologies, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.AlcoholVolume} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.FurLeather] = Normal(Gr.FurLeather, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.ExpirationDate} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.Antiseptics] = Normal(Gr.Antiseptics, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.Pharmaceuticals] = Normal(Gr.Pharmaceuticals, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.ElectronicEquipment] = Normal(Gr.ElectronicEquipment, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.BatchNumber} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.PetFood] = Normal(Gr.PetFood, $"{Attr.ProductionDate} {Attr.Participant}"),
        [Gr.Radio] = Normal(Gr.Radio, $"{Attr.ProductionDate} {Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.FreeDocument}"),
        [Gr.Bicycles] = Normal(Gr.Bicycles, Attr.ProductionDate),
        [Gr.ToysSafe] = Normal(Gr.ToysSafe, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.OpticalElectronic] = Normal(Gr.OpticalElectronic, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.TiresInstr] = Normal(Gr.TiresInstr, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.Dairy] = Normal(Gr.Dairy, $"{Attr.ProductionDate} {Attr.Participant} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.DairyInstr] = Normal(Gr.DairyInstr, Attr.ProductionDate),
        [Gr.Optoelectronics] = Normal(Gr.Optoelectronics, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.LightIndustry] = Normal(Gr.LightIndustry, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.Medicine] = Normal(Gr.Medicine, Attr.ProductionDate),
        [Gr.NasProducts] = Normal(Gr.NasProducts, Attr.ProductionDate),
        [Gr.Footwear] = Normal(Gr.Footwear, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.Cigarettes] = Normal(Gr.Cigarettes, Attr.ProductionDate),
        [Gr.NaturalFur] = Normal(Gr.NaturalFur, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.AltTobacco] = Normal(Gr.AltTobacco, Attr.ProductionDate),
        [Gr.TyresInstr] = Normal(Gr.TyresInstr, $"{Attr.ProductionDate} {Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.ExpirationDate} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.MedicalMetrological] = Normal(Gr.MedicalMetrological, Attr.ProductionDate),
        [Gr.WaterProcessing] = Normal(Gr.WaterProcessing, $"{Attr.ProductionDate} {Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.FreeDocument}"),
        [Gr.RadioOptical] = Normal(Gr.RadioOptical, $"{Attr.ProductionDate} {Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.FreeDocument}"),
        [Gr.DietaryTherapeutic] = Normal(Gr.DietaryTherapeutic, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.ServiceableTires] = Normal(Gr.ServiceableTires, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.VelomobilesEpi] = Normal(Gr.VelomobilesEpi, Attr.ProductionDate),
        [Gr.Perfumery] = Normal(Gr.Perfumery, Attr.ProductionDate),
        [Gr.Beverages] = Normal(Gr.Beverages, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.Cosmetics] = Normal(Gr.Cosmetics, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.FreeDocument}", Attr.ExpirationDate),
        [Gr.Chemicals] = Normal(Gr.Chemicals, Attr.ProductionDate),
        [Gr.Lubricants] = Normal(Gr.Lubricants, $"{Attr.Participant} {Attr.Kpp} {Attr.FiasAddress} {Attr.SeriesNumber} {Attr.BatchNumber} {Attr.FreeDocument}", Attr.ExpirationDate),
    };

    /// <summary>
    /// Keyed by (group, type) for the non-normal utilisation types. Every entry here requires a
    /// participant and composite codes, and allows only the participant, plus KPP and FIAS address
    /// for the OptImpV193 transformation.
    /// </summary>
    private static readonly Dictionary<(string Group, string Type), Profile> SpecialProfiles = new()
    {
        [(Gr.ElectronicEquipment, Bt.VipolnenieProizvodstva)] = new(Gr.ElectronicEquipment, Bt.VipolnenieProizvodstva, Fields(Attr.Participant), true, true),
        [(Gr.Radio, Bt.VipolnenieProizvodstva)] = new(Gr.Radio, Bt.VipolnenieProizvodstva, Fields(Attr.Participant), true, true),
        [(Gr.Radio, Bt.ProizvodstvoPeredBuf)] = new(Gr.Radio, Bt.ProizvodstvoPeredBuf, Fields(Attr.Participant), true, true),
        [(Gr.OpticalElectronic, Bt.VipolnenieProizvodstva)] = new(Gr.OpticalElectronic, Bt.VipolnenieProizvodstva, Fields(Attr.Participant), true, true),
        [(Gr.OpticalElectronic, Bt.PrimenenieKassa)] = new(Gr.OpticalElectronic, Bt.PrimenenieKassa, Fields(Attr.Participant), true, true),
        [(Gr.OptImpV193, Bt.Transformation)] = new(
            Gr.OptImpV193,
            Bt.Transformation,
            Fields(Attr.Participant, Attr.Kpp, Attr.FiasAddress),
            true,
            true),
    };

    /// <summary>
    /// Lists only the normal-type groups; combinations reachable through SpecialProfiles are not
    /// included.
    /// </summary>
    public static IReadOnlyCollection<string> SupportedManualGroups => NormalProfiles.Keys;

    /// <summary>
    /// Returns the normal utilisation type for any arguments, so codes received from an order
    /// always resolve through NormalProfiles in Get.
    /// </summary>
    public static string ForCodesReceivedFromOrder(string productGroup, string releaseMethod) =>
        Bt.VvodVOborot;

    public static Profile Get(string productGroup, string utilisationType)
    {
        // A null group becomes an empty string, which then fails the lookup below instead of
        // throwing on Trim. The group is lower-cased and the type upper-cased before the ordinal
        // lookups.
        string group = (productGroup ?? string.Empty).Trim().ToLowerInvariant();
        // A null, empty or blank type means the normal type, so for example (" Milk ", "") goes to
        // the NormalProfiles branch.
        string type = string.IsNullOrWhiteSpace(utilisationType) ? Bt.VvodVOborot
            : utilisationType.Trim().ToUpperInvariant();
        if (type != Bt.VvodVOborot)
        {
            // Any non-normal type must match an exact (group, type) pair; there is no fallback to
            // the normal profile of that group.
            if (SpecialProfiles.TryGetValue((group, type), out Profile? special)) return special;
            throw new InvalidOperationException(
                $"Для типа нанесения {type} группа {ProductGroups.ToRu(group)} не поддерживается в офлайн-КМ.");
        }
        if (!NormalProfiles.TryGetValue(group, out Profile? profile))
            throw new InvalidOperationException($"Группа {ProductGroups.ToRu(group)} не поддерживается XML 4.6.5.2.");
        return profile;
    }

    public static Dictionary<string, object?> Build(Profile profile, Inputs input,
        bool omitConstructionDates = false, bool optionalRadioDate = false)
    {
        // The dictionary is built fresh on each call and returned to the caller, and its keys are
        // compared ordinally like the profile whitelists.
        var target = new Dictionary<string, object?>(StringComparer.Ordinal);
        // The participant goes first so the ParticipantRequired check below can see whether a
        // non-blank, allowed value was actually written.
        AddAllowed(target, profile, Attr.Participant, input.ParticipantId);
        if (profile.ParticipantRequired && !target.ContainsKey(Attr.Participant))
            throw new InvalidOperationException("Для выбранного режима SUZ требует заполненный участник производства.");

        // When the caller asks to omit construction dates for Optoelectronics, the production and
        // expiration dates are skipped. The future-date checks in the block below are skipped too.
        bool constructionException = profile.ProductGroup == Gr.Optoelectronics && omitConstructionDates;
        // For Radio and RadioOptical with optionalRadioDate set, a missing production date is
        // silently skipped. In every other allowed case a missing date throws on the next line.
        if (profile.AllowsProductionDate && !constructionException &&
            (profile.ProductGroup is not (Gr.Radio or Gr.RadioOptical) || !optionalRadioDate || input.ProductionDate.HasValue))
        {
            if (input.ProductionDate is null) throw new InvalidOperationException("Для выбранной товарной группы требуется дата производства.");
            if (profile.ProductionDateTime)
            {
                // The time of day is dropped and the local zone's offset for that date is
                // attached. A 5 March input at 14:30 becomes midnight on 5 March with the offset
                // in force on that day.
                var localStart = input.ProductionDate.Value.Date;
                var timeZone = TimeZoneInfo.Local;
                DateTimeOffset value = new(localStart, timeZone.GetUtcOffset(localStart));
                object text = value.ToString(SuzXmlRules.DateTimeOffsetFormat);
                target[Attr.ProductionDate] = text;
            }
            else target[Attr.ProductionDate] = input.ProductionDate.Value.ToString(
                SuzXmlRules.DateFormat);
        }
        // The value is written under the profile's own expiration key without consulting Allows.
        // The date is optional: a null ExpirationDate simply leaves the key out.
        if (!constructionException && profile.ExpirationAttribute is { } expiration && input.ExpirationDate is not null)
            target[expiration] = input.ExpirationDate.Value.ToString(SuzXmlRules.DateFormat);

        AddAllowed(target, profile, Attr.Kpp, input.Kpp);
        AddAllowed(target, profile, Attr.FiasAddress, input.FiasId);
        // The extra participant checks apply to Radio, RadioOptical and Optoelectronics under the
        // normal type only. They read input.ParticipantId directly, so they run even when the
        // participant was not written to target.
        if (profile.UtilisationType == Bt.VvodVOborot && profile.ProductGroup is Gr.Radio or Gr.RadioOptical or Gr.Optoelectronics)
        {
            string participantId = input.ParticipantId.Trim();
            // The trimmed participant must be exactly 10 or 12 ASCII digits; 11 digits or any
            // letter throws.
            if ((participantId.Length != 10 && participantId.Length != 12)
                || !participantId.All(char.IsAsciiDigit))
                throw new InvalidOperationException("Для НБО участник указывается как 10-значный ИНН или 12-значный ОГРНИП.");
            // A 10-digit participant requires a 9-digit numeric KPP, even though the KPP key was
            // already written above only if non-blank.
            if (participantId.Length == 10 &&
                (input.Kpp.Trim().Length != 9 || !input.Kpp.Trim().All(char.IsAsciiDigit)))
                throw new InvalidOperationException("Для НБО с ИНН КПП указывается 9-значным и обязательным.");
            // The FIAS id must parse as a hyphenated GUID when the participant has 12 digits, or
            // when a non-blank allowed FIAS id was already added.
            if ((participantId.Length == 12 || target.ContainsKey(Attr.FiasAddress))
                && !Guid.TryParseExact(input.FiasId.Trim(), "D", out _))
                throw new InvalidOperationException("Для найденного участника адрес указывается как GUID ФИАС.");
            // A 12-digit participant never carries a KPP, so any KPP written above is removed
            // again.
            if (participantId.Length == 12) target.Remove(Attr.Kpp);
            if (!constructionException && input.ProductionDate?.Date > DateTime.Today)
                throw new InvalidOperationException("Дата производства не может быть позже текущей даты.");
            // For Optoelectronics the expiration date must be strictly after today; a null date
            // makes the comparison false and therefore throws as well.
            if (!constructionException && profile.ProductGroup == Gr.Optoelectronics &&
                !(input.ExpirationDate?.Date > DateTime.Today))
                throw new InvalidOperationException("Для заказа РТИС дата окончания срока хранения должна быть больше текущей даты.");
        }
        AddAllowed(target, profile, Attr.SeriesNumber, input.SeriesNumber);
        AddAllowed(target, profile, Attr.BatchNumber, input.BatchNumber);
        // Among the normal profiles only MedicalTechnologies allows this attribute. For it the
        // value is required, because an empty string must still match the pattern.
        if (profile.Allows(Attr.AlcoholVolume))
        {
            // A comma decimal separator is accepted by turning it into a dot, so "75,00" is stored
            // as "75.00".
            string volume = (input.AlcoholVolume ?? string.Empty).Trim().Replace(',', '.');
            if (!Regex.IsMatch(volume, SuzXmlRules.AlcoholVolumePattern))
                throw new InvalidOperationException("Объём этилового спирта должен содержать два знака после запятой, например 75.00.");
            target[Attr.AlcoholVolume] = volume;
        }
        AddAllowed(target, profile, Attr.DocumentSource, input.DocumentSource);
        AddAllowed(target, profile, Attr.DocumentNumber, input.DocumentNumber);
        // A document date is written only if the profile whitelists that key. A null date is
        // simply skipped.
        if (profile.Allows(Attr.DocumentDate) && input.DocumentDate is not null)
            target[Attr.DocumentDate] = input.DocumentDate.Value.ToString(SuzXmlRules.DateFormat);
        // These checks run after KPP and FIAS were added, so they test what was actually written.
        // With a 12-digit participant the FIAS address must be present, and otherwise the KPP must
        // be present.
        if (profile.ProductGroup == Gr.OptImpV193 && profile.UtilisationType == Bt.Transformation)
        {
            bool isEgais = input.ParticipantId.Trim().Length == 12;
            if (isEgais && !target.ContainsKey(Attr.FiasAddress))
                throw new InvalidOperationException("Для ОЭ с ОГРНИП требуется адрес ФИАС.");
            if (!isEgais && !target.ContainsKey(Attr.Kpp))
                throw new InvalidOperationException("Для ОЭ с ИНН требуется КПП.");
        }
        return target;
    }

    public static void ValidateCodes(Profile profile, IReadOnlyCollection<string> codes)
    {
        // For the three industry groups under the normal type, every code must pass
        // IndustryCodeError, and the first failing code stops the loop with its message.
        if (profile.UtilisationType == Bt.VvodVOborot && profile.ProductGroup is Gr.Radio or Gr.RadioOptical or Gr.Optoelectronics)
            foreach (string code in codes)
            {
                string? error = IndustryCodeError(profile.ProductGroup, code);
                if (error is not null)
                    throw new InvalidOperationException(error);
            }

        if (!profile.CompositeCodesRequired) return;
        // A code counts as plain when it has no 0x1E character. With 5 codes of which 2 lack it,
        // the message reports 2 of 5.
        int plainCount = codes.Count(code => !code.Contains((char)0x1e));
        if (plainCount > 0)
            throw new InvalidOperationException($"Заказ для {OperationName(profile.UtilisationType)} группы «Кресла-коляски» принимает только составные коды маркировки. Найдено обычных кодов: {plainCount} из {codes.Count}.");
    }

    /// <summary>
    /// Возвращает текст ошибки или <c>null</c>, если код подходит группе.
    /// </summary>
    public static string? IndustryCodeError(string group, string code)
    {
        // Codes for any other group are accepted without inspection.
        if (group is not (Gr.Radio or Gr.RadioOptical or Gr.Optoelectronics)) return null;
        string[] fields = code.Split((char)0x1d);
        // The first field must be "01", a 14-digit GTIN, "99", then the payload: 13 characters for
        // Optoelectronics and 20 otherwise. That makes 31 or 38 characters in total.
        int payloadLength = group == Gr.Optoelectronics ? 13 : 20;
        var first = fields[0];
        // Besides length and prefixes, no control character may appear in the first field, and
        // characters after "99" are not restricted further here.
        if (first.Length != 18 + payloadLength ||
            !first.StartsWith("01", StringComparison.Ordinal) ||
            !first.AsSpan(16, 2).SequenceEqual("99") ||
            !first.Substring(2, 14).All(char.IsAsciiDigit) ||
            first.Any(char.IsControl))
        {
            return $"КодДМ не относится к СТ КИ группы «{ProductGroups.ToRu(group)}»: после 01+GTIN должен быть КИ из {payloadLength} символов ГС1.";
        }
        int expectedFields;
        // Two layouts are recognised: a 6-character "93" field, or a 6-character "92" field
        // followed by a 46-character "91" field. The count of expected fields, 2 or 3, is set from
        // whichever layout matches.
        if (fields.Length >= 2 && fields[1].Length == 6 && fields[1].StartsWith("93", StringComparison.Ordinal))
            expectedFields = 2;
        else if (fields.Length >= 3 && fields[1].Length == 6 && fields[1].StartsWith("92", StringComparison.Ordinal) &&
                 fields[2].Length == 46 && fields[2].StartsWith("91", StringComparison.Ordinal))
            expectedFields = 3;
        else return "Код ДМ не относится к типам составного ГС1 с AI 93 или с AI 92/91.";
        // Control characters left inside any later field mean extra separators or stray bytes that
        // the 0x1D split did not consume.
        if (fields.Skip(1).Any(field => field.Any(char.IsControl)))
            return "Код ДМ не относится к составному ГС1: поля AI разделены недопустимыми символами.";
        // Only Radio may carry one more trailing field after the expected ones, and only when
        // ValidRadioMeasure accepts it. A Radio "93" code with 3 fields passes if the third is,
        // say, "2410001234".
        if (fields.Length == expectedFields ||
            group == Gr.Radio && fields.Length == expectedFields + 1 && ValidRadioMeasure(fields[expectedFields]))
            return null;
        if (group != Gr.Radio)
            return "Код ДМ не относится к составному ГС1: полезная нагрузка не разделена на поля.";
        return "Для этого кода нужен выбор НБО ОЭ, а не общий КИ РТИС.";
    }

    /// <summary>
    /// For Radio codes, strips a trailing measure field so the label carries only the core
    /// composite code; codes of other groups come back unchanged.
    /// </summary>
    public static string LabelCode(string group, string code)
    {
        if (group != Gr.Radio) return code;
        int last = code.LastIndexOf((char)0x1D);
        // With no 0x1D at all, or a last field starting with "93" or "91", there is no measure
        // field to strip and the code is returned as is.
        if (last < 0 || code.AsSpan(last + 1).StartsWith("93") ||
            code.AsSpan(last + 1).StartsWith("91"))
            return code;
        // Only a code that passes the full industry check may be trimmed; otherwise the same
        // message ValidateCodes would give is thrown.
        if (IndustryCodeError(group, code) is { } error)
            throw new InvalidOperationException(error);
        return code[..last];
    }

    private static bool ValidRadioMeasure(string value)
    {
        string number;
        // Two accepted forms: "01" followed by 1 to 8 more characters, or exactly 10 characters
        // starting with 240, 241 or 242 and a digit 0 to 5. For "2410001234" the number checked is
        // "001234".
        if (value.StartsWith("01", StringComparison.Ordinal) && value.Length is >= 3 and <= 10)
            number = value[2..];
        else if (value.Length == 10 && value[..3] is "240" or "241" or "242" &&
                 value[3] is >= '0' and <= '5')
            number = value[4..];
        else return false;
        // The number must be all ASCII digits and not all zeros, so "2400000000" is rejected.
        return number.All(char.IsAsciiDigit) && number.Any(c => c != '0');
    }

    public static string Describe(Profile profile)
    {
        // Composite-code profiles get a fixed hint without listing any fields.
        if (profile.CompositeCodesRequired)
            return "выберите составные составном КИ; одиночные коды формируются и отправляются по отдельности";
        // Only production date, expiration date and alcohol volume are listed, each only when the
        // profile allows it. A profile with none of them gets the generic text instead.
        var required = new List<string>();
        if (profile.AllowsProductionDate) required.Add("дата производства");
        if (profile.AllowsExpirationDate) required.Add("срок годности");
        if (profile.Allows(Attr.AlcoholVolume)) required.Add("объем этилового спирта");
        return required.Count == 0 ? "отдельный офлайн-код; вычисляемые поля формирует расширенный набор LP SUZ"
            : $"отдельный офлайн-код, обязательны: {string.Join(", ", required)}";
    }

    /// <summary>
    /// Blank or whitespace-only values and keys outside the whitelist are skipped, so an earlier
    /// value under the same key is never overwritten with a blank one.
    /// </summary>
    private static void AddAllowed(Dictionary<string, object?> target, Profile profile, string key, string? value)
    {
        if (profile.Allows(key) && !string.IsNullOrWhiteSpace(value))
            target[key] = value.Trim();
    }

    /// <summary>
    /// Supplies the operation wording used in ValidateCodes' error text. Unknown types are echoed
    /// back as their raw code.
    /// </summary>
    private static string OperationName(string type) => type switch
    {
        Bt.Transformation => "трансформации",
        Bt.PrimenenieKassa => "применения ОЭ",
        Bt.VipolnenieProizvodstva => "выполнения собственного производства",
        Bt.ProizvodstvoPeredBuf => "ввода в оборот",
        _ => type,
    };
}
