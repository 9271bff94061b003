using System.Buffers.Binary;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using System.IO.Compression;

namespace RetailManager.Desktop;

public sealed partial class StoreRepository
{
    private sealed partial record ImageInventoryItem(string SourcePath, string FileName, IReadOnlyList<int> ProductIds);
}
