using System.Text.Json;

namespace RetailManager.Desktop;
