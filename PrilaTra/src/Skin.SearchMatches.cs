/*
 * Holds the outcome of a search as a list of result items, plus an optional list of strings named
 * Unavailable.
 */
using System.Windows.Media;using System.Windows.Media.Imaging;namespace PrilaTra;

using PrilaTra.Core;using System;using System.Collections.Generic;using System.Collections;using System.Globalization;using System.IO;using System.IO.Compression;using System.Linq;using System.Runtime.InteropServices;using System.Security.Cryptography;using System.Text;using System.Text.Json;using System.Text.RegularExpressions;using System.Threading;using System.Net.Http;using System.Threading.Tasks;using System.Windows;using System.Windows.Automation;using System.Windows.Automation.Peers;using System.Windows.Controls;using System.Windows.Controls.Primitives;using System.Windows.Input;
	using System.Windows;using System.Windows.Controls;using System.Windows.Controls.Primitives;using System.Windows.Input;using PrilaTra.Core;using MediaColor=System.Windows.Media.Color;using IOp=System.IO.Path;
	sealed partial class Skin
	{
		/// <summary>
		/// Unavailable defaults to null, not an empty list, so readers must check for null before
		/// using it.
		/// </summary>
		sealed record SearchMatches(List<SearchListItem> Items,IReadOnlyList<string>? Unavailable=null);
	}
