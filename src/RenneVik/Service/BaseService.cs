using System.Reflection;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using MiniExcel = MiniExcelLibs.MiniExcel;

namespace RenneVik.Service;

/// <summary>A service that is also a web API controller.</summary>
public abstract class BaseService(IServiceProvider provider) : IDynamicApiController
{
    /// <summary>The rows as an .xlsx file: one column per property, headed by its DisplayName or Description where it has one.</summary>
    protected XlsxFileResult Excel<T>(IEnumerable<T> rows, string? sheetName = null, string? fileName = null)
    {
        var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var table = rows.Select(row => (IDictionary<string, object?>)properties.ToDictionary(
            p => p.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? p.GetCustomAttribute<DescriptionAttribute>()?.Description ?? p.Name,
            p => p.GetValue(row))).ToList();
        var stream = new MemoryStream();
        MiniExcel.SaveAs(stream, table, sheetName: string.IsNullOrEmpty(sheetName) ? "Sheet1" : sheetName, excelType: MiniExcelLibs.ExcelType.XLSX);
        return new XlsxFileResult(stream.ToArray(), string.IsNullOrEmpty(fileName) ? $"{typeof(T).Name}.xlsx" : fileName);
    }
}

/// <summary>An .xlsx file to download. It converts to the action's result, so an action that returns none answers 204.</summary>
public class XlsxFileResult(byte[] contents, string fileName) : IConvertToActionResult
{
    public IActionResult Convert() =>
        new FileContentResult(contents, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet") { FileDownloadName = fileName };

    public static implicit operator FileResult(XlsxFileResult file) => (FileResult)file.Convert();
}
