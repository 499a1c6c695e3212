/*
 * Validates, normalizes and fingerprints a company's private project inventory for
 * synchronization. PrivateInventoryRules checks an incoming PrivateProjectData by applying it onto
 * blank entities, running data-annotation validation, and adding its own checks on text, ranges
 * and uniqueness. Content turns the data into JSON that does not depend on member order.
 * PrivateInventorySnapshot hashes that JSON together with the project's identity, update time and
 * block state to make a revision string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Syvania.Core.Entities;
using Syvania.Core.Enums;
namespace Syvania.Core.Synchronization
{
public sealed record PrivatePlanData
{
public decimal DownPaymentPercent{get;init;}
public int InstallmentPeriodMonths{get;init;}
public int InstallmentIntervalMonths{get;init;}
public decimal? CashDiscountPercent{get;init;}
public Guid Id{get;init;}
public static PrivatePlanData From(PropertyPaymentPlan x)=>new(){DownPaymentPercent=x.DownPaymentPercent,InstallmentPeriodMonths=x.InstallmentPeriodMonths,InstallmentIntervalMonths=x.InstallmentIntervalMonths,CashDiscountPercent=x.CashDiscountPercent,Id=x.Id};
/// <summary>
/// The plan's Id is not copied, so the target entity keeps its own identity.
/// </summary>
public void Apply(PropertyPaymentPlan x){x.DownPaymentPercent=DownPaymentPercent;x.InstallmentPeriodMonths=InstallmentPeriodMonths;x.InstallmentIntervalMonths=InstallmentIntervalMonths;x.CashDiscountPercent=CashDiscountPercent;}
}
public static class PrivateInventoryRules
{
public const int MaximumUnitsPerProject=5000,MaximumSyncRequestBytes=64*1024*1024;
/// <summary>
/// Only the kind is dropped; the clock value itself is not converted, so a Utc and a Local input
/// with equal ticks serialize identically.
/// </summary>
public static DateTime? Calendar(DateTime? value)=>value.HasValue?DateTime.SpecifyKind(value.Value,DateTimeKind.Unspecified):null;
/// <summary>
/// True only when all five conditions hold together.
/// </summary>
public static bool Managed(RealEstateProject p,Guid company)=>p.OwnerCompanyId==company && p.Origin==ProjectOrigin.BrokeragePrivate && p.IsPrivate && !p.IsVisibleToAllBrokerages && p.SynchronizationMode==SynchronizationMode.CompanyPrivate;
public static bool Valid(PrivateProjectData data)
{
 // Only schema versions 1 and 2 are accepted.
 if(data is null || data.AreaSchemaVersion<1 || data.AreaSchemaVersion>2 || data.Units is null || data.Units.Count>MaximumUnitsPerProject || !Scalars(data))return false;
 // Applying onto a blank entity lets the entity's own validation attributes judge the payload; the
 // final true validates every property, not just required ones.
 RealEstateProject project=new();data.Apply(project);
 if(!Validator.TryValidateObject(project,new ValidationContext(project),new List<ValidationResult>(),true) || string.IsNullOrWhiteSpace(project.Name) || !Currency(project.CurrencyCode) || data.Units.Any(u=>u is null) || data.Units.Select(u=>u.Id).Distinct().Count()!=data.Units.Count)return false;
 foreach(var unit in data.Units)
 {
  if(unit.Id==Guid.Empty||!Scalars(unit) || string.IsNullOrWhiteSpace(unit.UnitNumber)||!Currency(unit.CurrencyCode)||unit.PaymentPlans is null||unit.PaymentPlans.Count>20)return false;
  if(unit.PaymentPlans.Any(p=>p is null||p.Id==Guid.Empty||!Scalars(p)||p.InstallmentPeriodMonths<0||p.InstallmentIntervalMonths<1)||unit.PaymentPlans.Select(p=>p.Id).Distinct().Count()!=unit.PaymentPlans.Count)return false;
  PropertyUnit value=new();unit.Apply(value);
  // A unit needs a positive living area or a positive gross area. Under schema version 1, gross
  // area must stay null, so living 0 with gross 85 passes only under version 2.
  if(!Validator.TryValidateObject(value,new ValidationContext(value),new List<ValidationResult>(),true)||unit.Price<=0||((unit.LivingAreaSquareMeters<=0&&unit.GrossAreaSquareMeters is not >0)||data.AreaSchemaVersion<2&&unit.GrossAreaSquareMeters is not null)||unit.Bedrooms<0||unit.Bedrooms>1000||unit.Bathrooms<0||unit.Bathrooms>1000)return false;
 }
 PrivatePlanData[] plans=data.Units.SelectMany(u=>u.PaymentPlans).ToArray();
 // Plan ids must be unique across the whole project, not just within each unit. Unit keys must be
 // unique after trimming and case folding, so " a1 " and "A1" in the same building and phase
 // collide.
 return plans.Select(p=>p.Id).Distinct().Count()==plans.Length && data.Units.Select(u=>UnitKey(u)).Distinct().Count()==data.Units.Count;
}
/// <summary>
/// Encoding the parts as a JSON array keeps them separate, so ("AB","C") and ("A","BC") give
/// different keys.
/// </summary>
public static string UnitKey(PrivateUnitData u)=>Json<string[]>([u.Building.Trim().ToUpperInvariant(),u.ProjectPhase.Trim().ToUpperInvariant(),u.UnitNumber.Trim().ToUpperInvariant()]);
/// <summary>
/// For example, "b-12 " becomes "B12".
/// </summary>
public static string Key(string value)=>new((value??"").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
/// <summary>
/// Requires exactly three ASCII capital letters; null fails.
/// </summary>
static bool Currency(string? x)=>x?.Length==3 == true && x.All(c=>c is>='A' and <='Z');
static bool Scalars(object o)
{
 foreach(var p in o.GetType().GetProperties())
 {
  var v=p.GetValue(o);
  if(p.PropertyType==typeof(string) && (v is not string s||s.Length>4000||s.Any(c=>char.IsControl(c)&&c is not '\r' and not '\n' and not '\t')))return false;
  if(v is Enum e && !Enum.IsDefined(e.GetType(),e))return false;
  // Decimals must be non-negative and have at most two places, so 12.345 fails. Names containing
  // "Area" get the lower cap, and names containing "Percent" may not exceed 100.
  if(v is decimal d && (d<0||d>(p.Name.Contains("Area")?99999999.99m:9999999999999999.99m)||decimal.Round(d,2)!=d||p.Name.Contains("Percent")&&d>100))return false;
  if(v is int i && p.Name.Contains("Months") && (i<0||i>1200))return false;
 } return true;
}
/// <summary>
/// The value is serialized and reparsed so that Write can re-emit it with properties sorted
/// ordinally and numbers normalized.
/// </summary>
public static string Json<T>(T data)
{
 using JsonDocument d=JsonDocument.Parse(JsonSerializer.Serialize(data));using MemoryStream s=new();using Utf8JsonWriter w=new(s);Write(d.RootElement,w);w.Flush();return Encoding.UTF8.GetString(s.ToArray());
}
static void Write(JsonElement e,Utf8JsonWriter w)
{
 if(e.ValueKind==JsonValueKind.Object){w.WriteStartObject();foreach(var p in e.EnumerateObject().OrderBy(p=>p.Name,StringComparer.Ordinal)){w.WritePropertyName(p.Name);Write(p.Value,w);}w.WriteEndObject();}
 else if(e.ValueKind==JsonValueKind.Array){w.WriteStartArray();foreach(var x in e.EnumerateArray())Write(x,w);w.WriteEndArray();}
 else if(e.ValueKind==JsonValueKind.Number)w.WriteRawValue(e.GetDecimal().ToString("G29",CultureInfo.InvariantCulture));else e.WriteTo(w);
}
/// <summary>
/// Sorting units and plans by Id makes the output independent of list order.
/// </summary>
public static string Content(PrivateProjectData data)=>Json(data with {ConstructionStartDate=Calendar(data.ConstructionStartDate),ExpectedCompletionDate=Calendar(data.ExpectedCompletionDate),Units=data.Units.OrderBy(u=>u.Id).Select(u=>u with {HandoverDate=Calendar(u.HandoverDate),PaymentPlans=u.PaymentPlans.OrderBy(p=>p.Id).ToArray()}).ToArray()});
}
public sealed record PrivateInventorySnapshot(Guid Id,Guid CompanyId,string Revision,DateTime UpdatedAtUtc,PrivateProjectData Data,bool IsGloballyBlocked=false,string GlobalBlockReason="",string GlobalBlockReasonLanguageCode="und")
{
/// <summary>
/// The revision changes whenever the content, the update ticks or any block field changes.
/// OwnerCompanyId must be set.
/// </summary>
public static PrivateInventorySnapshot From(RealEstateProject p){var d=PrivateProjectData.From(p);var u=CustomerSnapshot.Utc(p.UpdatedAtUtc);var hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{p.Id:D}|{p.OwnerCompanyId:D}|{u.Ticks}|{PrivateInventoryRules.Content(d)}|{p.IsGloballyBlocked}|{p.GlobalBlockReason}|{p.GlobalBlockReasonLanguageCode}")));return new(p.Id,p.OwnerCompanyId!.Value,hash,u,d,p.IsGloballyBlocked,p.GlobalBlockReason,p.GlobalBlockReasonLanguageCode);}
/// <summary>
/// Only the block fields are copied; the project data is left untouched.
/// </summary>
public void ApplyRestrictions(RealEstateProject p) { p.IsGloballyBlocked = IsGloballyBlocked; p.GlobalBlockReason = GlobalBlockReason; p.GlobalBlockReasonLanguageCode = GlobalBlockReasonLanguageCode; }
}
}
