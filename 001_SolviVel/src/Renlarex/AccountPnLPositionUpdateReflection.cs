#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pbr = global::Google.Protobuf.Reflection;
namespace Renlarex {

  /// <summary>Holder for reflection information generated from account_pnl_position_update.proto</summary>
  public static partial class AccountPnlPositionUpdateReflection {
    #region Descriptor
    /// <summary>File descriptor for account_pnl_position_update.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this once, before Descriptor is first read, so callers never see the field
    /// unset.
    /// </summary>
    static AccountPnlPositionUpdateReflection() {
      // The joined text must stay valid Base64 for the serialized file descriptor. A malformed
      // string throws here, and since this is a static constructor, every later use of the type
      // then fails with TypeInitializationException.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CiFhY2NvdW50X3BubF9wb3NpdGlvbl91cGRhdGUucHJvdG8SA3J0aSKUCQoY",
            "QWNjb3VudFBuTFBvc2l0aW9uVXBkYXRlEhUKC3RlbXBsYXRlX2lkGOO2CSAC",
            "KAUSFQoLaXNfc25hcHNob3QYqdwGIAEoCBIQCgZmY21faWQYnbMJIAEoCRIP",
            "CgVpYl9pZBieswkgASgJEhQKCmFjY291bnRfaWQYmLMJIAEoCRIWCgxmaWxs",
            "X2J1eV9xdHkYubMJIAEoBRIXCg1maWxsX3NlbGxfcXR5GLqzCSABKAUSFwoN",
            "b3JkZXJfYnV5X3F0eRi1swkgASgFEhgKDm9yZGVyX3NlbGxfcXR5GLazCSAB",
            "KAUSEQoHYnV5X3F0eRiUtQkgASgFEhIKCHNlbGxfcXR5GJW1CSABKAUSIQoX",
            "b3Blbl9sb25nX29wdGlvbnNfdmFsdWUYscsJIAEoCRIiChhvcGVuX3Nob3J0",
            "X29wdGlvbnNfdmFsdWUYsssJIAEoCRIeChRjbG9zZWRfb3B0aW9uc192YWx1",
            "ZRizywkgASgJEh4KFG9wdGlvbl9jYXNoX3Jlc2VydmVkGLfLCSABKAkSIAoW",
            "cm1zX2FjY291bnRfY29tbWlzc2lvbhi5ywkgASgJEhsKEW9wZW5fcG9zaXRp",
            "b25fcG5sGKHKCSABKAkSIAoWb3Blbl9wb3NpdGlvbl9xdWFudGl0eRiiygkg",
            "ASgFEh0KE2Nsb3NlZF9wb3NpdGlvbl9wbmwYo8oJIAEoCRIiChhjbG9zZWRf",
            "cG9zaXRpb25fcXVhbnRpdHkYpMoJIAEoBRIWCgxuZXRfcXVhbnRpdHkYp8oJ",
            "IAEoBRIbChFleGNlc3NfYnV5X21hcmdpbhi/ygkgASgJEhgKDm1hcmdpbl9i",
            "YWxhbmNlGLHKCSABKAkSHAoSbWluX21hcmdpbl9iYWxhbmNlGLDKCSABKAkS",
            "HQoTbWluX2FjY291bnRfYmFsYW5jZRioygkgASgJEhkKD2FjY291bnRfYmFs",
            "YW5jZRiqygkgASgJEhYKDGNhc2hfb25faGFuZBirygkgASgJEhsKEW9wdGlv",
            "bl9jbG9zZWRfcG5sGL7LCSABKAkSKAoecGVyY2VudF9tYXhpbXVtX2FsbG93",
            "YWJsZV9sb3NzGKXKCSABKAkSGQoPb3B0aW9uX29wZW5fcG5sGL3LCSABKAkS",
            "FQoLbXRtX2FjY291bnQYlrUJIAEoCRIgChZhdmFpbGFibGVfYnV5aW5nX3Bv",
            "d2VyGNfKCSABKAkSGwoRdXNlZF9idXlpbmdfcG93ZXIY1soJIAEoCRIfChVy",
            "ZXNlcnZlZF9idXlpbmdfcG93ZXIY1coJIAEoCRIcChJleGNlc3Nfc2VsbF9t",
            "YXJnaW4YwMoJIAEoCRIWCgxkYXlfb3Blbl9wbmwYgtIJIAEoCRIYCg5kYXlf",
            "Y2xvc2VkX3BubBiD0gkgASgJEhEKB2RheV9wbmwYhNIJIAEoCRIdChNkYXlf",
            "b3Blbl9wbmxfb2Zmc2V0GIXSCSABKAkSHwoVZGF5X2Nsb3NlZF9wbmxfb2Zm",
            "c2V0GIbSCSABKAkSDwoFc3Nib2UY1JQJIAEoBRIPCgV1c2VjcxjVlAkgASgF"));
      // The names must list the message's fields in the order the descriptor declares them,
      // because each name is paired with the field at the same position. A reordered or missing
      // name breaks reflection on AccountPnLPositionUpdate. The empty array means this file
      // depends on no other descriptor.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Renlarex.AccountPnLPositionUpdate), global::Renlarex.AccountPnLPositionUpdate.Parser, new[]{ "TemplateId", "IsSnapshot", "FcmId", "IbId", "AccountId", "FillBuyQty", "FillSellQty", "OrderBuyQty", "OrderSellQty", "BuyQty", "SellQty", "OpenLongOptionsValue", "OpenShortOptionsValue", "ClosedOptionsValue", "OptionCashReserved", "RmsAccountCommission", "OpenPositionPnl", "OpenPositionQuantity", "ClosedPositionPnl", "ClosedPositionQuantity", "NetQuantity", "ExcessBuyMargin", "MarginBalance", "MinMarginBalance", "MinAccountBalance", "AccountBalance", "CashOnHand", "OptionClosedPnl", "PercentMaximumAllowableLoss", "OptionOpenPnl", "MtmAccount", "AvailableBuyingPower", "UsedBuyingPower", "ReservedBuyingPower", "ExcessSellMargin", "DayOpenPnl", "DayClosedPnl", "DayPnl", "DayOpenPnlOffset", "DayClosedPnlOffset", "Ssboe", "Usecs" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
