/*
 * Turns a parsed customer table into checked preview rows. Guess maps a header to a field through
 * multilingual aliases; ValidateMapping throws on broken limits, mapping or default options, and
 * Preview calls it before reading anything. Preview then reads each row through the mapping, fills
 * blank currency and language from the options, collects error codes, and flags duplicates against
 * existing profiles first and earlier rows of the file second, keyed by Normalize and PhoneKey.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using Syvania.Core.Entities;

namespace Syvania.Core.Import;

public static class CustomerImport
{
    /// <summary>
    /// Both lists are checked with case-sensitive equality, which is why Preview upper-cases
    /// currencies and maps languages to the listed spelling before checking.
    /// </summary>
    public static readonly string[] Currencies = "EUR EGP USD GBP CHF AED RUB SAR QAR".Split(' ');
    public static readonly string[] Languages = "en de es ru ar-EG ar".Split(' ');
    public const int MaxRows = 5000, MaxColumns = 100, MaxCellLength = 4000;
    private static readonly (CustomerImportField Field, string Aliases)[] Aliases =
    {
        (CustomerImportField.FullName, "Name|Full Name|Customer|Customer Name|Kunde|Kundenname|Vollständiger Name|Nombre completo|ФИО|الاسم|اسم العميل"),
        (CustomerImportField.FirstName, "First Name|Vorname|Given Name|Nombre|Имя|الاسم الأول"),
        (CustomerImportField.LastName, "Last Name|Nachname|Surname|Apellido|Фамилия|اسم العائلة"),
        (CustomerImportField.Email, "Email|E-Mail|Email Address|E-Mail-Adresse|Correo|Эл. почта|البريد الإلكتروني"),
        (CustomerImportField.Phone, "Phone|Telephone|Telefon|Telefonnummer|Mobile|Mobil|Handy|WhatsApp|Teléfono|Телефон|الهاتف|الموبايل"),
        (CustomerImportField.Address, "Address|Adresse|Anschrift|Dirección|Адрес|العنوان"),
        (CustomerImportField.Location, "Preferred Location|Desired Location|Suchregion|Wunschort|Ort / Region|Zona preferida|Желаемый район|المنطقة المطلوبة"),
        (CustomerImportField.Budget, "Budget|Maximum Budget|Max Budget|Maximalbudget|Presupuesto|Бюджет|الميزانية"),
        (CustomerImportField.Currency, "Currency|Currency Code|Währung|Moneda|Валюта|العملة"),
        (CustomerImportField.Language, "Language|Preferred Language|Sprache|Idioma|Язык|اللغة"),
        (CustomerImportField.Notes, "Notes|Note|Notizen|Notiz|Bemerkungen|Notas|Примечания|ملاحظات")
    };

    /// <summary>
    /// NFKC folding, trimming, collapsing each whitespace run to one space and upper-casing, so "
    /// ana  María " and "ANA MARÍA" give the same key.
    /// </summary>
    public static string Normalize(string value) => Regex.Replace(value.Normalize(NormalizationForm.FormKC).Trim(), @"\s+", " ").ToUpperInvariant();
    public static string PhoneKey(string value)
    {
        // char.IsDigit also accepts non-Latin decimal digits, and GetNumericValue turns each into
        // its ASCII digit, so Arabic-Indic digits key like Latin ones; all other characters are
        // dropped.
        var key = string.Concat(value.Where(char.IsDigit).Select(c => char.GetNumericValue(c).ToString(CultureInfo.InvariantCulture)));
        // A leading "00" is removed, so "+49 170 1234" and "0049 170 1234" both become
        // "491701234".
        return key.StartsWith("00", StringComparison.Ordinal) ? key[2..] : key;
    }

    public static CustomerImportField Guess(string header)
    {
        // Whitespace, underscore, hyphen, dot and slash are stripped after normalizing, so
        // "e_mail", "E-Mail" and "email" all reduce to "EMAIL"; the first field in table order to
        // match wins.
        string key = Regex.Replace(Normalize(header), @"[\s_\-./]+", "");
        foreach (var candidate in Aliases)
            if (candidate.Aliases.Split('|').Any(alias => Regex.Replace(Normalize(alias), @"[\s_\-./]+", "") == key))
                return candidate.Field;
        return CustomerImportField.Ignore;
    }

    public static void ValidateMapping(CustomerImportTable table, IReadOnlyList<CustomerImportField> mapping, CustomerImportOptions options)
    {
        // Header count must be 1 to 100, rows at most 5000, one mapping entry per header, row
        // numbers unique, and no row longer than the headers; shorter rows pass and read as blank.
        if (table.Headers.Count is < 1 or > MaxColumns || table.Rows.Count > MaxRows || mapping.Count != table.Headers.Count ||
            table.Rows.Select(r => r.Number).Distinct().Count() != table.Rows.Count ||
            table.Rows.Any(r => r.Cells.Count > table.Headers.Count))
            throw new CustomerImportException("limits");
        if (mapping.Any(f => !Enum.IsDefined(f))) throw new CustomerImportException("mapping");
        var assigned = mapping.Where(f => f != CustomerImportField.Ignore).ToArray();
        if (assigned.Distinct().Count() != assigned.Length) throw new CustomerImportException("mapping");
        bool full = assigned.Contains(CustomerImportField.FullName), first = assigned.Contains(CustomerImportField.FirstName), last = assigned.Contains(CustomerImportField.LastName);
        // Either FullName alone or both FirstName and LastName: FirstName alone, or FullName with
        // either part, throws "mappingName".
        if ((!full && !(first && last)) || (full && (first || last))) throw new CustomerImportException("mappingName");
        // Defaults must match exactly, case included, so "eur" or "en-us" throws "defaults".
        if (!Currencies.Contains(options.Currency) || !Languages.Contains(options.Language) || options.NumberCulture is not ("de-DE" or "en-US")) throw new CustomerImportException("defaults");
    }

    public static IReadOnlyList<CustomerImportRow> Preview(CustomerImportTable table, IReadOnlyList<CustomerImportField> mapping, CustomerImportOptions options, IEnumerable<CustomerProfile> existing)
    {
        ValidateMapping(table, mapping, options);
        var fieldIndices = Enumerable.Range(0, mapping.Count).Where(i => mapping[i] != CustomerImportField.Ignore).ToDictionary(i => mapping[i], i => i);
        var existingNames = new HashSet<string>(); var existingEmails = new HashSet<string>(); var existingPhones = new HashSet<string>();
        void Remember(CustomerImportValues value, HashSet<string> n, HashSet<string> e, HashSet<string> p)
        {
            if (value.Name.Length > 0) n.Add(Normalize(value.Name)); if (value.Email.Length > 0) e.Add(Normalize(value.Email)); if (value.Phone.Length > 0) p.Add(PhoneKey(value.Phone));
        }
        foreach (var profile in existing) Remember(new CustomerImportValues(profile.FullName, profile.Email, profile.Phone, "", "", null, "", "", ""), existingNames, existingEmails, existingPhones);
        var seenNames = new HashSet<string>(); var seenEmails = new HashSet<string>(); var seenPhones = new HashSet<string>(); var rows = new List<CustomerImportRow>();
        foreach (var row in table.Rows)
        {
            // Unmapped fields and cells past the end of a short row read as "", falling back to
            // defaults or failing required checks.
            string Cell(CustomerImportField f) => fieldIndices.TryGetValue(f, out int i) && i < row.Cells.Count ? row.Cells[i].Text.Trim() : "";
            CustomerImportCell Raw(CustomerImportField f) => fieldIndices.TryGetValue(f, out int i) && i < row.Cells.Count ? row.Cells[i] : new("", false);
            string name = fieldIndices.ContainsKey(CustomerImportField.FullName) ? Cell(CustomerImportField.FullName) : (Cell(CustomerImportField.FirstName) + " " + Cell(CustomerImportField.LastName)).Trim();
            string email = Cell(CustomerImportField.Email), phone = Cell(CustomerImportField.Phone), address = Cell(CustomerImportField.Address), location = Cell(CustomerImportField.Location), notes = Cell(CustomerImportField.Notes);
            string currency = Cell(CustomerImportField.Currency).ToUpperInvariant(); if (currency.Length == 0) currency = options.Currency;
            // Language is matched ignoring case and stored in the listed spelling ("AR-eg" becomes
            // "ar-EG"); an unknown one stays as typed so the check below reports it.
            string language = Cell(CustomerImportField.Language); language = language.Length == 0 ? options.Language : Languages.FirstOrDefault(l => l.Equals(language, StringComparison.OrdinalIgnoreCase)) ?? language;
            var errors = new List<string>();
            if (name.Length is < 1 or > 200) errors.Add("nameError");
            // The parsed address must equal the whole input, so forms with a display name or angle
            // brackets are rejected.
            if (email.Length > 200 || (email.Length > 0 && (!MailAddress.TryCreate(email, out MailAddress? mailAddress) || mailAddress.Address != email))) errors.Add("emailError");
            if (phone.Length > MaxColumns || (phone.Length > 0 && (PhoneKey(phone).Length is < 6 or > 20 || phone.Any(c => !char.IsDigit(c) && !" +()-./".Contains(c))))) errors.Add("phoneError");
            // Separate from phoneError: a phone cell flagged as a number fails even when its
            // digits pass; an unmapped phone is never flagged.
            if (Raw(CustomerImportField.Phone).IsNumber) errors.Add("phoneNumber");
            if (address.Length > 500 || location.Length > 150 || notes.Length > 3000 || row.Cells.Any(c => c.Text.Length > MaxCellLength)) errors.Add("lengthError");
            if (!Currencies.Contains(currency)) errors.Add("currencyError"); if (!Languages.Contains(language)) errors.Add("languageError");
            decimal? budget = null; var rawBudget = Raw(CustomerImportField.Budget);
            if (!string.IsNullOrWhiteSpace(rawBudget.Text))
            {
                string text = rawBudget.Text.Trim(); string budgetCulture = rawBudget.IsNumber ? "en-US" : options.NumberCulture;
                // A cell flagged as a number is always read as en-US. Only plain digits or
                // three-digit groups plus up to two decimals pass, no sign: in de-DE
                // "1.250.000,50" gives 1250000.50 while "1.25" fails.
                string pattern = budgetCulture == "de-DE"
                    ? @"^(?:[0-9]+|[0-9]{1,3}(?:\.[0-9]{3})+)(?:,[0-9]{1,2})?$"
                    : @"^(?:[0-9]+|[0-9]{1,3}(?:,[0-9]{3})+)(?:\.[0-9]{1,2})?$";
                if (!Regex.IsMatch(text, pattern) || !decimal.TryParse(text, NumberStyles.Number, CultureInfo.GetCultureInfo(budgetCulture), out decimal value) || value > 9_999_999_999_999_999.99m)
                    errors.Add("budgetError"); else budget = value;
            }
            if (row.Cells.Any(c => c.Text.Any(ch => char.IsControl(ch) && ch is not ('\t' or '\n' or '\r')))) errors.Add("textError");
            var values = new CustomerImportValues(name, email, phone, address, location, budget, currency, language, notes);
            bool Duplicate(HashSet<string> n, HashSet<string> e, HashSet<string> p) => n.Contains(Normalize(name)) || (email.Length > 0 && e.Contains(Normalize(email))) || (phone.Length > 0 && p.Contains(PhoneKey(phone)));
            // A row matching an existing profile gets only duplicateExisting, even if it also
            // repeats an earlier row.
            if (Duplicate(existingNames, existingEmails, existingPhones)) errors.Add("duplicateExisting"); else if (Duplicate(seenNames, seenEmails, seenPhones)) errors.Add("duplicateFile");
            // Rows whose only errors are duplicate codes still enter the seen sets, so later
            // copies are caught; a row failing any other check is not remembered, so a valid "Ana"
            // after an invalid "Ana" is not a file duplicate.
            if (!errors.Any(i => i is not ("duplicateExisting" or "duplicateFile"))) Remember(values, seenNames, seenEmails, seenPhones);
            rows.Add(new CustomerImportRow(row.Number, values, errors));
        }
        return rows;
    }
}
