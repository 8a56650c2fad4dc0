using System;
using System.Globalization;

namespace Solrivio.Game
{
	public static partial class PrefOverrides
	{
		public sealed partial class Entry
		{
			// The value the layer answers with, as its field holds it: "int 3", "float 0.5",
			// "string reload=E"
			public string Stored
			{
				get
				{
					switch (Kind)
					{
						case StoredAs.Int:
							return "int " + IntValue.ToString(CultureInfo.InvariantCulture);
						case StoredAs.Float:
							return "float " + FloatValue.ToString("R", CultureInfo.InvariantCulture);
						default:
							return "string " + (StringValue ?? "");
					}
				}
			}
		}
	}
}
