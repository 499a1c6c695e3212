/*
 * Records for importing customers: a source table, options with defaulted currency, language and
 * number culture, parsed row values that become a CustomerProfile for a given company, and per-row
 * results.
 */
namespace Syvania.Core.Import;
public sealed record CustomerImportTable(string Name,IReadOnlyList<string> Headers,IReadOnlyList<CustomerImportSourceRow> Rows);
public sealed record CustomerImportOptions(string Currency="EUR",string Language="en",string NumberCulture="de-DE");
public sealed record CustomerImportValues(string Name,string? Email,string Phone,string Address,string Location,decimal?Budget,string Currency,string Language,string? Notes)
{
    public Entities.CustomerProfile ToCustomer(Guid companyId)=>new(){CompanyId=companyId,FullName=Name,Email=Email,Phone=Phone,CurrentAddress=Address,PreferredLocation=Location,MaximumBudget=Budget,CurrencyCode=Currency,PreferredLanguageCode=Language,Notes=Notes};
}
/// <summary>
/// A row can be imported only when its issue list is empty, so a single issue blocks it.
/// </summary>
public sealed record CustomerImportRow(int Number,CustomerImportValues Values,IReadOnlyList<string> Issues){public bool CanImport=>Issues.Count==0;}
/// <summary>
/// The code is both the exception message and the value of the Code property.
/// </summary>
public sealed class CustomerImportException(string code):Exception(code){public string Code{get;}=code;}
