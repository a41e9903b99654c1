using System;
using Talremex.MoneyManager;

namespace Talremex.Agg.models {
	public class AggTransaction {
		public string id { get; set; } = "";
		public string status { get; set; } = "";
		public string tdate { get; set; } = "";
		public string bdate { get; set; } = "";
		public string sdo { get; set; } = "";
		public string desc { get; set; } = "";
		public string comments { get; set; } = "";
		public double amount { get; set; } = 0.0;
		public double balance { get; set; } = Double.NaN;
		public string curr { get; set; } = "";
		public double orgamount { get; set; } = 0.0;
		public string orgcurr { get; set; } = "";
		public string reference { get; set; } = "";
		public string category { get; set; } = "";

		public AggTransaction() {

		}

		public AggTransaction( MoneyTransaction t ) {
			this.id = t.docid;
			this.status = t.stts;
			this.tdate = t.transactionDate;
			this.bdate = t.dorder;
			this.sdo = t.sdo;
			this.desc = t.description;
			this.comments = t.comments;
			this.amount = t.ammount;
			this.balance = t.balance;
			this.curr = t.currencyCode;
			this.orgamount = t.originalAmount;
			this.orgcurr = t.originalCurrency;
			this.reference = t.rnum;
			// Only a category that starts with a digit is kept; any other value becomes empty. For
			// example, "12" is kept and "food" becomes "".
			this.category = ( !string.IsNullOrEmpty( t.categories ) && char.IsDigit( t.categories[ 0 ] ) ? t.categories : "" );
		}

		public MoneyTransaction ToMoneyTransaction() {
			var t = new MoneyTransaction();
			t.docid = this.id;
			t.stts = this.status;
			t.transactionDate = this.tdate;
			t.dorder = this.bdate;
			t.sdo = this.sdo;
			t.description = this.desc;
			t.comments = this.comments;
			t.ammount = this.amount;
			t.balance = this.balance;
			t.currencyCode = this.curr;
			t.originalAmount = this.orgamount;
			t.originalCurrency = this.orgcurr;
			t.rnum = this.reference;
			t.categories = this.category;

			// The type flag comes from the sign of the amount. Zero and positive amounts give "i"
			// and negative amounts give "e".
			t.accas = ( t.ammount >= 0 ? "i" : "e" );
			return t;
		}

		static string[] desccomTrimChars = { ",", "'", "\"", " ", "-", "_", "." };
		/// <summary>
		/// Strips the listed characters and lowercases, so "Coffee-Shop, Inc." and "coffee shop
		/// inc" both become "coffeeshopinc".
		/// </summary>
		public string GetComparableDescription() {
			var sdesc = this.desc;
			foreach ( var s in desccomTrimChars ) {
				sdesc = sdesc.Replace( s, "" );
			}
			return sdesc.ToLower();
		}

		/// <summary>
		/// Book date comes first, then transaction date. With both empty the result is "-".
		/// </summary>
		public string GetDatesString() {
			return this.bdate + "-" + this.tdate;
		}
	}
}
