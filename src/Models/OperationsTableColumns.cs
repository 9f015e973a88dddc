/*
 * Holds configurable table and column names for an operations table and turns them into
 * bracket-quoted SQL identifiers. Bracket rejects any name that is not a plain identifier, and
 * BracketedTableName applies it to each dot-separated part of TableName. The column properties
 * default to fixed names and can be overridden one by one.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace MobileDeviceManager.Models
{
    /// <summary>
    /// Имена на колоните на таблицата с операции.
    /// </summary>
    public class OperationsTableColumns
    {
        /// <summary>
        /// Allows only a letter or underscore followed by letters, digits or underscores, so
        /// spaces, dots, quotes and brackets are all rejected.
        /// </summary>
        private static readonly Regex SafeId = new Regex(@"^[a-zA-Z_][a-zA-Z0-9_]*$", RegexOptions.Compiled);

        public static string Bracket(string name)
        {
            // Validation runs on the trimmed name, so " Qtty " passes and becomes "[Qtty]". A
            // null, blank or non-matching name throws ArgumentException.
            if (string.IsNullOrWhiteSpace(name) || !SafeId.IsMatch(name.Trim()))
                throw new ArgumentException("Невалидно име на колона/таблица: '" + name + "'");
            var n = name.Trim();
            return "[" + n.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// May be a two-part name such as dbo.Operations; BracketedTableName splits it on dots.
        /// </summary>
        public string TableName { get; set; } = "Operations";
        public string Id { get; set; } = "ID";
        public string OperationType { get; set; } = "OperType";
        public string Acct { get; set; } = "Acct";
        public string Date { get; set; } = "Date";
        public string ObjectId { get; set; } = "ObjectID";
        public string PartnerId { get; set; } = "PartnerID";
        public string OperatorId { get; set; } = "OperatorID";
        public string UserId { get; set; } = "UserID";
        public string Note { get; set; } = "Note";
        public string GoodId { get; set; } = "GoodID";
        public string Qtty { get; set; } = "Qtty";
        public string Sign { get; set; } = "Sign";
        public string PriceIn { get; set; } = "PriceIn";
        public string PriceOut { get; set; } = "PriceOut";
        public string VatIn { get; set; } = "VATIn";
        public string VatOut { get; set; } = "VATOut";
        public string Discount { get; set; } = "Discount";
        public string CurrencyId { get; set; } = "CurrencyID";
        public string CurrencyRate { get; set; } = "CurrencyRate";
        public string Lot { get; set; } = "Lot";
        public string LotId { get; set; } = "LotID";
        public string SrcDocId { get; set; } = "SrcDocID";

        public string UserRealTime { get; set; } = "UserRealTime";

        /// <summary>Скоби около всяка част при two-part имена (напр. dbo.Operations).</summary>
        public string BracketedTableName()
        {
            // Empty and whitespace-only parts are dropped before bracketing, so "dbo.Operations"
            // gives "[dbo].[Operations]" and "dbo..Operations" gives the same. A blank TableName
            // leaves no parts and throws.
            var parts = TableName.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0)
                throw new ArgumentException("TableName е празно.");
            return string.Join(".", parts.Select(Bracket));
        }
    }
}
