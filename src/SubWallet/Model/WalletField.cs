/*
 * Enumerations for how a wallet field's text is cased and which kind of value it holds.
 */
using System;

namespace Quatetec.SubWallet.Model
{
	public enum WalletFieldCase
	{
		Normal,
		UpperCase,
		LowerCase,
		TitleCase,
		SentenceCase
	}

	public enum WalletFieldType
	{
		Text,
		Password,
		Number,
		Decimal,
		Choice,
		Date,
		SubHeader,
		Token,
		Multiline,
		URL,
		Phone,
		EMail
	}
}
