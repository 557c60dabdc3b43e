using System.Windows.Media;using System.Windows.Media.Imaging;namespace PrilaTra;

using PrilaTra.Core;using System;using System.Collections.Generic;using System.Collections;using System.Globalization;using System.IO;using System.IO.Compression;using System.Linq;using System.Runtime.InteropServices;using System.Security.Cryptography;using System.Text;using System.Text.Json;using System.Text.RegularExpressions;using System.Threading;using System.Net.Http;using System.Threading.Tasks;using System.Windows;using System.Windows.Automation;using System.Windows.Automation.Peers;using System.Windows.Controls;using System.Windows.Controls.Primitives;using System.Windows.Input;
	using System.Windows;using System.Windows.Controls;using System.Windows.Controls.Primitives;using System.Windows.Input;using PrilaTra.Core;using MediaColor=System.Windows.Media.Color;using IOp=System.IO.Path;
	sealed partial class Skin
	{
		/// <summary>
		/// One result entry: Link is the underlying favourite, history entry, search hit or tile,
		/// which sets how it is keyed and drawn; Label is the fallback text and accessible name.
		/// </summary>
		sealed partial record SearchListItem(object Link,string Label);
	}
