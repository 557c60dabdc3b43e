using System.Net.Http;
using System.Text.Json;

namespace PrilaTra;
// One export section: its index, a note, whether it is present, and its provider folders.
sealed record ExportSection(Index Index, string Note, bool Present, List<ProviderFolder>? Directory = null);
