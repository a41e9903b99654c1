// Stand-in for the OFXSharp library (OFX/QFX statement parser), written from its one caller, Import.OFX2HTML_MultiAccount.
// It reads OFX 1.x (SGML, leaf tags without closing tags) and OFX 2.x (XML) bank and credit-card statements.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Talremex.DataExtraction.Wrapper;
using Talremex.MoneyManager;

namespace OFXSharp
{
    public class OFXDocumentParser
    {
        /// <summary>
        /// Reads every statement (STMTRS for bank accounts, CCSTMTRS for credit cards) into a
        /// MoneyAccount: account ids (BANKID, BRANCHID, ACCTID) in label and externalID, CURDEF in
        /// currencyCode, LEDGERBAL (or AVAILBAL when there is no ledger balance) in balance and
        /// balanceDate, and each STMTTRN as a MoneyTransaction (DTPOSTED as the dates, TRNAMT,
        /// NAME as description, MEMO as comments, FITID as rnum). Returns the number of accounts.
        /// </summary>
        public int Import(Stream stream, out List<MoneyAccount> accounts)
        {
            accounts = new List<MoneyAccount>();
            string text;
            using (StreamReader reader = new StreamReader(stream))
            {
                text = reader.ReadToEnd();
            }

            MoneyAccount account = null;
            MoneyTransaction trans = null;
            string balanceBlock = "";
            bool ledgerBalanceRead = false;

            int pos = text.IndexOf('<');
            while (pos >= 0 && pos < text.Length)
            {
                int end = text.IndexOf('>', pos);
                if (end < 0)
                    break;
                string tag = text.Substring(pos + 1, end - pos - 1).Trim().ToUpperInvariant();
                int next = text.IndexOf('<', end);
                string value = WebUtility.HtmlDecode((next < 0 ? text.Substring(end + 1) : text.Substring(end + 1, next - end - 1)).Replace("\r", "").Replace("\n", "").Trim());
                pos = next;

                if (tag.StartsWith("?") || tag.StartsWith("!"))
                    continue;

                switch (tag)
                {
                    case "STMTRS":
                    case "CCSTMTRS":
                        account = new MoneyAccount();
                        account.accountType = tag == "STMTRS" ? "ca" : "cc";
                        account.subType = tag == "STMTRS" ? "ch" : "occ";
                        account.setTransType(MoneyAccount.TransactionsType.Transactions);
                        accounts.Add(account);
                        ledgerBalanceRead = false;
                        break;
                    case "/STMTRS":
                    case "/CCSTMTRS":
                        account = null;
                        break;
                    case "CURDEF":
                        if (account != null)
                            account.currencyCode = value;
                        break;
                    case "BANKID":
                    case "BRANCHID":
                    case "ACCTID":
                        if (account != null && value != "")
                        {
                            account.label += (account.label.Length > 0 ? " " : "") + value;
                            account.externalID += (account.externalID.Length > 0 ? " " : "") + value;
                        }
                        break;
                    case "ACCTTYPE":
                        if (account == null)
                            break;
                        if (value == "CHECKING")
                        {
                            account.accountType = "ca";
                            account.subType = "ch";
                        }
                        else if (value == "SAVINGS")
                        {
                            account.accountType = "inv";
                            account.subType = "sa";
                        }
                        break;
                    case "STMTTRN":
                        if (account != null)
                        {
                            if (trans != null)
                                account.addTransaction(trans);
                            trans = new MoneyTransaction();
                            trans.currencyCode = account.currencyCode;
                        }
                        break;
                    case "/STMTTRN":
                    case "/BANKTRANLIST":
                        if (account != null && trans != null)
                            account.addTransaction(trans);
                        trans = null;
                        break;
                    case "DTPOSTED":
                        if (trans != null)
                        {
                            string d = WrapperDate.OFXtoDBDate(value);
                            if (d != "")
                            {
                                trans.transactionDate = d;
                                trans.bookingDate = d;
                                trans.dorder = d;
                            }
                        }
                        break;
                    case "TRNAMT":
                        if (trans != null)
                            WrapperNumber.TryParseDoubleInvariant(value, out trans.ammount);
                        break;
                    case "NAME":
                        if (trans != null)
                            trans.description = value;
                        break;
                    case "MEMO":
                        if (trans != null)
                            trans.comments = value;
                        break;
                    case "FITID":
                        if (trans != null)
                            trans.rnum = value;
                        break;
                    case "LEDGERBAL":
                    case "AVAILBAL":
                        balanceBlock = tag;
                        break;
                    case "/LEDGERBAL":
                    case "/AVAILBAL":
                        balanceBlock = "";
                        break;
                    case "BALAMT":
                        if (account != null && (balanceBlock == "LEDGERBAL" || (balanceBlock == "AVAILBAL" && !ledgerBalanceRead)))
                        {
                            WrapperNumber.TryParseDoubleInvariant(value, out account.balance);
                            ledgerBalanceRead |= balanceBlock == "LEDGERBAL";
                        }
                        break;
                    case "DTASOF":
                        if (account != null && (balanceBlock == "LEDGERBAL" || (balanceBlock == "AVAILBAL" && !ledgerBalanceRead)))
                        {
                            string d = WrapperDate.OFXtoDBDate(value);
                            if (d != "")
                                account.balanceDate = d;
                        }
                        break;
                }
            }
            if (account != null && trans != null)
                account.addTransaction(trans);
            return accounts.Count;
        }
    }
}
