using System;
using System.Management;
using System.Collections.Specialized;

namespace Talremex.Tools {
	class Antivirus {
		/// <summary>
		/// Returns displayName, or every property as "key: value" lines when it is missing; "" on
		/// failure. With several products, repeated names come back comma-joined.
		/// </summary>
		public static string GetAntiVirusInfoString( string product = "AntiVirusProduct" ) {
			try {
				var res = GetAntiVirusInfo( product );
				string av = string.Empty;
				if ( res != null ) {
					try {
						av = res[ "displayName" ];
					} catch { }
					if ( av == null || av == string.Empty ) {
						av = "";
						foreach ( var key in res.AllKeys )
							av += ( key + ": " + res[ key ] + Environment.NewLine );
					}
				}
				return av;
			} catch ( Exception ) {

			}
			return "";
		}

		public static NameValueCollection GetAntiVirusInfo( string product = "AntiVirusProduct" ) {
			try {
				// The product argument names the WMI class queried in root\SecurityCenter2. Any
				// failure returns null.
				ManagementObjectSearcher MOS = new ManagementObjectSearcher( @"root\SecurityCenter2", "SELECT * FROM " + product );
				NameValueCollection collection = new NameValueCollection();

				foreach ( var o in MOS.Get() ) {
					var x = ( ManagementObject )o;
					foreach ( PropertyData pd in x.Properties ) {
						collection.Add( pd.Name + "", pd.Value.ToString() );
					}
				}
				return collection;
			} catch ( Exception ) {

			}
			return null;
		}
	}
}
