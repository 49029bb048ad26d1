namespace ChestnyZnakCli;

/// <summary>Тексты создания заказа кодов в СУЗ и списка заказов (SuzOrderWindow).</summary>
internal static class S
{
    // Checks before the order is sent.
    public const string K7cfba33e12 = "Не удалось сохранить изменения в таблице состава заказа. Исправьте значение в ячейке и повторите.";
    public const string K4caf8add0c = "Добавьте в заказ хотя бы одну позицию.";
    public const string K27f45c7f22 = "Для выбранной товарной группы в справочнике СУЗ нет шаблона кодов маркировки.";
    public const string K1097beee7f = "Состав заказа делится на ";
    public const string Kaec4760d5c = " заказов СУЗ, а за один раз можно создать не больше ";
    public const string K1a3e1b7ce5 = ". Уменьшите состав заказа.";
    public const string Kdb11c90184 = "Тип кодов «";
    public const string K337b886980 = "» недоступен для выбранной товарной группы.";
    public const string Kc16e1836c6 = "Количество кодов для GTIN ";
    public const string K519aa7b6ef = " должно быть от 1 до ";
    public const string Kc4be1b2627 = ".";
    // The group whose orders carry one fixed release method instead of the chosen one, and that
    // method (shown as its own name).
    public const string Ka24ab98aab = SuzReference.SpiritsGroup;
    public const string K50ac9643e7 = CisWithdrawMarksRequest.ReleaseIntroduction;
    public const string Kd7483f9ac2 = "Выберите способ выпуска товаров в оборот.";
    public const string Kc019f235d2 = "Способ выпуска «";
    public const string K7f7161858e = "» нельзя выбрать для заказа кодов коробов и штучных кодов агрегации.";
    public const string K91ef414f58 = "Выбранный способ выпуска недоступен для этой товарной группы.";
    public const string K0c4d863c23 = "Проверяю карточки товаров в Национальном каталоге…";
    public const string K486c612100 = "Для способа выпуска «";
    public const string K802da105cd = "» в заказе не может быть коробов и штучных кодов агрегации.";
    // The group whose order lines must name their card in the National Catalog.
    public const string K3097a88265 = SuzReference.SpiritsGroup;
    public const string K2dd31a3a7f = "Для GTIN ";
    public const string Kfbddf642c2 = " не указан идентификатор карточки в Национальном каталоге.";

    // Confirmation.
    public const string K9faf90a672 = "Создать заказ кодов маркировки в СУЗ?";
    public const string Kf86bb8f2e3 = "Позиций: ";
    public const string Kd10a12ab52 = "Всего кодов: ";
    public const string Kd70047584f = "По ограничениям СУЗ заказ будет разделён на отдельные заказы: ";
    public const string K9ce657b7dc = ". ";
    public const string K0abc82de26 = " (один заказ СУЗ)";
    public const string K990dc460bd = "Коды будут заказаны в СУЗ. Продолжить?";
    public const string K827220e340 = "Создание заказа";

    // Progress and results.
    public const string K5b005860b1 = "Создаю заказ СУЗ ";
    public const string Kde2a89ea46 = " из ";
    public const string K9d87ddf413 = "…";
    public const string K970a729781 = "Создаю заказ СУЗ…";
    public const string K86b5e06fe6 = " из ";
    public const string K167e4fd4c7 = "СУЗ не вернула номер созданного заказа.";
    public const string K00ea08d88c = "Заказ создан: ";
    public const string K6731e27322 = "Создано ";
    public const string K63b262bc43 = " заказа(ов) СУЗ.";
    public const string K520137cf17 = "Заказы созданы, но список заказов не обновился: ";
    public const string K43b6c2da45 = " Обновите список позже.";
    public const string K78f18d306a = "Заказ кодов";
    public const string K802b4e8429 = "Заказ кодов создан. Номер заказа: ";
    public const string K873e6a1ab2 = "Заказано кодов: ";
    public const string Kb9fe55fd74 = ". Создано ";
    public const string Kebb8c4d36c = "В заказе есть наборы. Перейти к формированию наборов?";
    public const string K3ffd8990dc = "Формирование наборов";
    public const string Kc09bb985ad = "Главное окно программы не найдено.";
    public const string K5cfb453d85 = "Заказ кодов СУЗ";
    public const string K3c6162c8ab = "Создано заказов СУЗ: ";
    public const string K5b1ff34037 = " — столько частей было в заявке; созданные части собраны в одну карточку.";
    public const string K7122eab611 = "Заказ создан.";

    // Order list.
    public const string K8c7c85ca55 = "Загружаю список заказов…";
    public const string K17258678d2 = "Готово.";
    // Separates the organisation and the OMS in the key of split orders.
    public const string Kb537f8ad37 = "|";
    public const string Kae9f3ccba4 = "не указан";
    // Status of a split request whose parts are in different statuses.
    public const string Ka8488b9272 = "Части в разных статусах";
}
