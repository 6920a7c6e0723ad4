using ServiceLib.Resx;

namespace v2rayN.Desktop.Views;

/// <summary>
/// Одна структурная единица юридического документа:
/// числовой маркер раздела + заголовок + последовательность абзацев/пунктов.
/// </summary>
public sealed record FennenorLegalSection(
    string Number,
    string Heading,
    IReadOnlyList<FennenorLegalBlock> Blocks);

/// <summary>
/// Kind only separates plain paragraphs from list points and carries no numbering or nesting level.
/// Only these two shapes exist. A new kind such as a subheading would need a new member here.
/// </summary>
public enum FennenorLegalBlockKind
{
    /// <summary>Обычный абзац.</summary>
    Paragraph,

    /// <summary>Пункт списка.</summary>
    Bullet,
}

/// <summary>
/// Text is the whole displayed line. Any clause number, such as "3.1.", is written into the text
/// and never derived from the block's position. Inserting or removing a clause therefore means
/// renumbering the following texts by hand, and also any cross-reference to them, as "п. 4.3." in
/// clause 4.4 refers to 4.3. A bullet list has no grouping object. It is simply a run of
/// consecutive Bullet blocks, often after a Paragraph that introduces it, as in 4.3 and 4.1.
/// Section 03 of the Privacy doc shows that a section may also consist of bullets alone.
/// </summary>
public sealed record FennenorLegalBlock(FennenorLegalBlockKind Kind, string Text);

/// <summary>
/// Both documents are static get-only properties, so each is built once when the type is first used
/// and the same instance is shared by every screen that shows it. Only the License title comes from
/// ResUI and so follows the UI language. The Privacy title, both tags and all section and block
/// texts are fixed Russian literals. Translating a document therefore means editing these strings,
/// not the resources. Section order on screen is list order. Number is a display string with its
/// trailing dot, such as "01.", so it is not a sort key. IconKey is a plain string key, and nothing
/// here checks that the key exists.
/// </summary>
public sealed record FennenorLegalDoc(
    string Title,
    string Tag,
    string IconKey,
    IReadOnlyList<FennenorLegalSection> Sections)
{
    /// <summary>
    /// Лицензионная оферта: иконка FileText, разделы 01–05.
    /// </summary>
    public static FennenorLegalDoc License { get; } = new(
        Title: ResUI.FennenorLicenseTitle,
        Tag: "ПУБЛИЧНАЯ ОФЕРТА",
        IconKey: "Fennenor.Icon.FileText",
        Sections:
        [
            new FennenorLegalSection("01.", "Общие положения", [
                new(FennenorLegalBlockKind.Paragraph, "1.1. Настоящий документ является публичной офертой в соответствии со ст. 437 Гражданского кодекса РФ."),
                new(FennenorLegalBlockKind.Paragraph, "1.2. Лицензиар — Индивидуальный предприниматель Иванов Пётр Сергеевич, ИНН 123456789012."),
                new(FennenorLegalBlockKind.Paragraph, "1.3. Лицензиат — любое физическое лицо, акцептовавшее настоящую Оферту путем внесения оплаты (ст. 438 ГК РФ)."),
                new(FennenorLegalBlockKind.Paragraph, "1.4. Программное обеспечение (ПО) — программа для ЭВМ (VPN-клиент / Telegram-бот), исключительные права на которую принадлежат Лицензиару."),
            ]),
            new FennenorLegalSection("02.", "Предмет соглашения", [
                new(FennenorLegalBlockKind.Paragraph, "2.1. Лицензиар предоставляет Лицензиату право использования ПО на условиях простой (неисключительной) лицензии в пределах функциональных возможностей ПО (ст. 1235 ГК РФ)."),
                new(FennenorLegalBlockKind.Paragraph, "2.2. Лицензия предоставляется на срок, соответствующий выбранному и оплаченному Лицензиатом Тарифу (Подписке)."),
            ]),
            new FennenorLegalSection("03.", "Порядок расчетов и условия возврата", [
                new(FennenorLegalBlockKind.Paragraph, "3.1. Оплата Лицензии осуществляется по модели абонентского договора (ст. 429.4 ГК РФ). Лицензиат вносит плату за право требовать предоставления доступа к ПО в течение оплаченного периода."),
                new(FennenorLegalBlockKind.Paragraph, "3.2. Обязательства Лицензиара считаются исполненными в полном объеме в момент предоставления Лицензиату технического доступа к ПО (генерации ключа / активации токена)."),
                new(FennenorLegalBlockKind.Paragraph, "3.3. В соответствии с п. 2 ст. 429.4 ГК РФ, а также спецификой цифровых лицензий, лицензионное вознаграждение возврату не подлежит, независимо от того, пользовался Лицензиат доступом к ПО или нет."),
                new(FennenorLegalBlockKind.Paragraph, "3.4. Частичный возврат средств за неиспользованный период при досрочном отказе Лицензиата от подписки (в том числе на тарифах 3, 6 и 12 месяцев) не производится."),
                new(FennenorLegalBlockKind.Paragraph, "3.5. Лицензиар вправе по своему усмотрению осуществить возврат средств при обращении Лицензиата в службу поддержки в течение первых 14 (четырнадцати) календарных дней с момента совершения первого платежа, при условии технической неработоспособности ПО."),
                new(FennenorLegalBlockKind.Paragraph, "3.6. В случае настройки автоматических рекуррентных платежей (автопродления), Лицензиат обязан самостоятельно отменить подписку до наступления даты следующего списания. Успешно списанные средства за новый период лицензии возврату не подлежат."),
            ]),
            new FennenorLegalSection("04.", "Ограничение ответственности и Форс-мажор", [
                new(FennenorLegalBlockKind.Paragraph, "4.1. ПО предоставляется на условиях «как есть» (as is). Лицензиар не гарантирует, что ПО будет соответствовать субъективным ожиданиям Лицензиата."),
                new(FennenorLegalBlockKind.Paragraph, "4.2. Обстоятельства непреодолимой силы (Форс-мажор): В соответствии со ст. 401 ГК РФ, Лицензиар освобождается от ответственности за полное или частичное неисполнение обязательств (включая неработоспособность ПО), если это стало следствием обстоятельств непреодолимой силы."),
                new(FennenorLegalBlockKind.Paragraph, "4.3. К обстоятельствам непреодолимой силы стороны безоговорочно относят:"),
                new(FennenorLegalBlockKind.Bullet, "Действия государственных органов РФ, включая применение Технических средств противодействия угрозам (ТСПУ) Роскомнадзором."),
                new(FennenorLegalBlockKind.Bullet, "Блокировку IP-адресов, магистральных каналов связи, портов или протоколов передачи данных на территории РФ или других стран."),
                new(FennenorLegalBlockKind.Bullet, "Сбои в работе дата-центров и магистральных интернет-провайдеров."),
                new(FennenorLegalBlockKind.Paragraph, "4.4. При наступлении обстоятельств, указанных в п. 4.3., возврат средств за оплаченные подписки не производится, так как ограничение доступа произошло не по вине Лицензиара."),
            ]),
            new FennenorLegalSection("05.", "Реквизиты Лицензиара", [
                new(FennenorLegalBlockKind.Paragraph, "Индивидуальный предприниматель: Иванов Пётр Сергеевич"),
                new(FennenorLegalBlockKind.Paragraph, "ИНН: 123456789012"),
                new(FennenorLegalBlockKind.Paragraph, "Служба поддержки: https://t.me/example_support"),
            ]),
        ]);

    /// <summary>
    /// Политика обработки данных: иконка Shield, разделы 01–07.
    /// </summary>
    public static FennenorLegalDoc Privacy { get; } = new(
        Title: "Конфиденциальность",
        Tag: "ПОЛИТИКА ОБРАБОТКИ ДАННЫХ",
        IconKey: "Fennenor.Icon.Shield",
        Sections:
        [
            new FennenorLegalSection("01.", "Общие положения", [
                new(FennenorLegalBlockKind.Paragraph, "1.1. Настоящая Политика определяет порядок обработки персональных данных и меры по обеспечению их безопасности у Индивидуального предпринимателя Иванова Петра Сергеевича, ИНН 123456789012 (далее — Оператор)."),
                new(FennenorLegalBlockKind.Paragraph, "1.2. Политика разработана в соответствии с Федеральным законом от 27.07.2006 № 152-ФЗ «О персональных данных»."),
                new(FennenorLegalBlockKind.Paragraph, "1.3. Использование программного обеспечения Оператора (VPN-клиента / Telegram-бота) означает безоговорочное согласие Пользователя с настоящей Политикой и условиями обработки его данных."),
            ]),
            new FennenorLegalSection("02.", "Категории обрабатываемых данных", [
                new(FennenorLegalBlockKind.Paragraph, "2.1. Оператор собирает минимально необходимый объем данных для оказания услуг и исполнения требований законодательства РФ."),
                new(FennenorLegalBlockKind.Paragraph, "2.2. Технические данные (косвенные персональные данные): токен устройства (ID), IP-адрес, данные об операционной системе, время доступа. Эти данные собираются автоматически в процессе использования ПО."),
                new(FennenorLegalBlockKind.Paragraph, "2.3. Данные для проведения платежей: адрес электронной почты (e-mail) или номер телефона. Эти данные запрашиваются исключительно платежным шлюзом (ЮKassa) в момент оплаты для направления Пользователю фискального чека в соответствии с Федеральным законом № 422-ФЗ."),
                new(FennenorLegalBlockKind.Paragraph, "2.4. Оператор не собирает и не хранит данные банковских карт Пользователей. Обработка платежей осуществляется на стороне защищенного платежного шлюза НКО АО ЮМани."),
            ]),
            new FennenorLegalSection("03.", "Цели обработки персональных данных", [
                new(FennenorLegalBlockKind.Bullet, "3.1. Заключение и исполнение Лицензионного соглашения (Оферты) с Пользователем."),
                new(FennenorLegalBlockKind.Bullet, "3.2. Идентификация устройства Пользователя для предоставления технического доступа к ПО."),
                new(FennenorLegalBlockKind.Bullet, "3.3. Направление Пользователю кассового чека в электронной форме (выполняется силами платежного партнера)."),
                new(FennenorLegalBlockKind.Bullet, "3.4. Оказание технической поддержки."),
            ]),
            new FennenorLegalSection("04.", "Правовые основания обработки", [
                new(FennenorLegalBlockKind.Paragraph, "4.1. Обработка осуществляется на основании:"),
                new(FennenorLegalBlockKind.Bullet, "договора (Лицензионного соглашения), стороной которого является Пользователь;"),
                new(FennenorLegalBlockKind.Bullet, "согласия Пользователя, выраженного путем совершения конклюдентных действий (нажатие кнопки «Оплатить»)."),
            ]),
            new FennenorLegalSection("05.", "Передача данных третьим лицам", [
                new(FennenorLegalBlockKind.Paragraph, "5.1. Оператор не передает данные Пользователей третьим лицам, за исключением случаев, прямо предусмотренных законодательством РФ (по мотивированному запросу правоохранительных органов)."),
                new(FennenorLegalBlockKind.Paragraph, "5.2. Для осуществления платежей и выдачи чеков Пользователь самостоятельно предоставляет необходимые данные платежному сервису ЮKassa (НКО АО ЮМани) в соответствии с их политикой конфиденциальности."),
            ]),
            new FennenorLegalSection("06.", "Сроки обработки и уничтожение данных", [
                new(FennenorLegalBlockKind.Paragraph, "6.1. Данные обрабатываются до достижения целей обработки (окончания срока действия Лицензии) либо до отзыва согласия Пользователем."),
                new(FennenorLegalBlockKind.Paragraph, "6.2. При отзыве согласия или удалении аккаунта Оператор уничтожает технические токены Пользователя, за исключением данных об оказанных услугах, хранение которых требуется налоговым законодательством РФ."),
            ]),
            new FennenorLegalSection("07.", "Права Пользователя и контакты", [
                new(FennenorLegalBlockKind.Paragraph, "7.1. Пользователь имеет право направить запрос на уточнение, блокировку или уничтожение своих данных, направив обращение в службу поддержки:"),
                new(FennenorLegalBlockKind.Bullet, "Telegram: https://t.me/example_support"),
                new(FennenorLegalBlockKind.Bullet, "Сайт: https://vpn-service.example"),
            ]),
        ]);
}
