#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Renlarex {

  /// <summary>Holder for reflection information generated from exchange_order_notification.proto</summary>
  public static partial class ExchangeOrderNotificationReflection {

    #region Descriptor
    /// <summary>
    /// The null-forgiving initializer only silences nullable analysis. The real value is always
    /// assigned by the static constructor before any code can read it.
    /// </summary>
    private static pbr::FileDescriptor descriptor = null!;
    /// <summary>File descriptor for exchange_order_notification.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // No lazy creation is needed here, because static initialization has already finished by the
      // time this getter runs.
      get { return descriptor; }
    }
    /// <summary>
    /// The runtime runs this static constructor once, under its own lock, before the first access
    /// to any static member. Any exception thrown here is rethrown as TypeInitializationException
    /// on every later use of the class.
    /// </summary>
    static ExchangeOrderNotificationReflection() {
      // This is a serialized descriptor for the proto file, encoded in base64 and split into
      // chunks only for line length. Editing it by hand makes FromBase64String throw, or makes the
      // descriptor build fail or disagree with the properties named below. Change it only by
      // regenerating this file from the proto.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CiFleGNoYW5nZV9vcmRlcl9ub3RpZmljYXRpb24ucHJvdG8SA3J0aSKYFAoZ",
            "RXhjaGFuZ2VPcmRlck5vdGlmaWNhdGlvbhIVCgt0ZW1wbGF0ZV9pZBjjtgkg",
            "AigFEhIKCHVzZXJfdGFnGIe0CSABKAkSQAoLbm90aWZ5X3R5cGUYmbAJIAEo",
            "DjIpLnJ0aS5FeGNoYW5nZU9yZGVyTm90aWZpY2F0aW9uLk5vdGlmeVR5cGUS",
            "FQoLaXNfc25hcHNob3QYqdwGIAEoCBIhChdpc19yaXRobWljX2ludGVybmFs",
            "X21zZxj9jgkgASgIEhUKC3JlcG9ydF90eXBlGMGpByABKAkSEAoGc3RhdHVz",
            "GN/dBiABKAkSEwoJYmFza2V0X2lkGNzdBiABKAkSHAoSb3JpZ2luYWxfYmFz",
            "a2V0X2lkGIG3CSABKAkSGwoRbGlua2VkX2Jhc2tldF9pZHMYlt4GIAEoCRIQ",
            "CgZmY21faWQYnbMJIAEoCRIPCgVpYl9pZBieswkgASgJEhEKB3VzZXJfaWQY",
            "u/8HIAEoCRIUCgphY2NvdW50X2lkGJizCSABKAkSEAoGc3ltYm9sGJTcBiAB",
            "KAkSEgoIZXhjaGFuZ2UYldwGIAEoCRIYCg50cmFkZV9leGNoYW5nZRiV6wYg",
            "ASgJEhUKC3RyYWRlX3JvdXRlGJDrBiABKAkSGwoRZXhjaGFuZ2Vfb3JkZXJf",
            "aWQY9o0JIAEoCRIeChR0cF9leGNoYW5nZV9vcmRlcl9pZBivsAkgASgJEhkK",
            "D2luc3RydW1lbnRfdHlwZRik3AYgASgJEhIKCHF1YW50aXR5GITrBiABKAUS",
            "DwoFcHJpY2UY4t0GIAEoARIXCg10cmlnZ2VyX3ByaWNlGP+NCSABKAESSgoQ",
            "dHJhbnNhY3Rpb25fdHlwZRiD6wYgASgOMi4ucnRpLkV4Y2hhbmdlT3JkZXJO",
            "b3RpZmljYXRpb24uVHJhbnNhY3Rpb25UeXBlEjsKCGR1cmF0aW9uGIXrBiAB",
            "KA4yJy5ydGkuRXhjaGFuZ2VPcmRlck5vdGlmaWNhdGlvbi5EdXJhdGlvbhI+",
            "CgpwcmljZV90eXBlGIjrBiABKA4yKC5ydGkuRXhjaGFuZ2VPcmRlck5vdGlm",
            "aWNhdGlvbi5QcmljZVR5cGUSQwoPb3JpZ19wcmljZV90eXBlGJK5CSABKA4y",
            "KC5ydGkuRXhjaGFuZ2VPcmRlck5vdGlmaWNhdGlvbi5QcmljZVR5cGUSRwoO",
            "bWFudWFsX29yX2F1dG8Y1rgJIAEoDjItLnJ0aS5FeGNoYW5nZU9yZGVyTm90",
            "aWZpY2F0aW9uLk9yZGVyUGxhY2VtZW50EkIKDGJyYWNrZXRfdHlwZRifywkg",
            "ASgOMioucnRpLkV4Y2hhbmdlT3JkZXJOb3RpZmljYXRpb24uQnJhY2tldFR5",
            "cGUSGAoOY29uZmlybWVkX3NpemUY+d0GIAEoBRIYCg5jb25maXJtZWRfdGlt",
            "ZRj23QYgASgJEhgKDmNvbmZpcm1lZF9kYXRlGPfdBiABKAkSFgoMY29uZmly",
            "bWVkX2lkGPrdBiABKAkSFwoNbW9kaWZpZWRfc2l6ZRiTjgkgASgFEhcKDW1v",
            "ZGlmaWVkX3RpbWUYlI4JIAEoCRIXCg1tb2RpZmllZF9kYXRlGJWOCSABKAkS",
            "EwoJbW9kaWZ5X2lkGPyNCSABKAkSGAoOY2FuY2VsbGVkX3NpemUY7t0GIAEo",
            "BRIYCg5jYW5jZWxsZWRfdGltZRjv3QYgASgJEhgKDmNhbmNlbGxlZF9kYXRl",
            "GPDdBiABKAkSFgoMY2FuY2VsbGVkX2lkGPHdBiABKAkSFAoKZmlsbF9wcmlj",
            "ZRjj3QYgASgBEhMKCWZpbGxfc2l6ZRjk3QYgASgFEhMKCWZpbGxfdGltZRjl",
            "3QYgASgJEhMKCWZpbGxfZGF0ZRjm3QYgASgJEhEKB2ZpbGxfaWQY590GIAEo",
            "CRIYCg5hdmdfZmlsbF9wcmljZRjy3QYgASgBEhkKD3RvdGFsX2ZpbGxfc2l6",
            "ZRj/swkgASgFEh0KE3RvdGFsX3VuZmlsbGVkX3NpemUYgLQJIAEoBRIUCgp0",
            "cmlnZ2VyX2lkGJKOCSABKAkSGAoOdHJhaWxfYnlfdGlja3MYiMsJIAEoBRIb",
            "ChF0cmFpbF9ieV9wcmljZV9pZBiJywkgASgFEhkKD3NlcXVlbmNlX251bWJl",
            "chiC6wYgASgJEh4KFG9yaWdfc2VxdWVuY2VfbnVtYmVyGI+OCSABKAkSHQoT",
            "Y29yX3NlcXVlbmNlX251bWJlchiQjgkgASgJEhIKCGN1cnJlbmN5GI62CSAB",
            "KAkSFgoMY291bnRyeV9jb2RlGLy0CSABKAkSDgoEdGV4dBjIqQcgASgJEhUK",
            "C3JlcG9ydF90ZXh0GNypByABKAkSEQoHcmVtYXJrcxi2uQkgASgJEhUKC3dp",
            "bmRvd19uYW1lGIW4CSABKAkSIAoWb3JpZ2luYXRvcl93aW5kb3dfbmFtZRiv",
            "uAkgASgJEhkKD2NhbmNlbF9hdF9zc2JvZRidywkgASgFEhkKD2NhbmNlbF9h",
            "dF91c2VjcxieywkgASgFEhsKEWNhbmNlbF9hZnRlcl9zZWNzGPi2CSABKAUS",
            "DwoFc3Nib2UY1JQJIAEoBRIPCgV1c2VjcxjVlAkgASgFEhYKDHNvdXJjZV9z",
            "c2JvZRiAlwkgASgFEhYKDHNvdXJjZV91c2VjcxiBlwkgASgFEhYKDHNvdXJj",
            "ZV9uc2VjcxiElwkgASgFEhwKEmV4Y2hfcmVjZWlwdF9zc2JvZRiFlwkgASgF",
            "EhwKEmV4Y2hfcmVjZWlwdF9uc2VjcxiGlwkgASgFIoUBCgpOb3RpZnlUeXBl",
            "EgoKBlNUQVRVUxABEgoKBk1PRElGWRACEgoKBkNBTkNFTBADEgsKB1RSSUdH",
            "RVIQBBIICgRGSUxMEAUSCgoGUkVKRUNUEAYSEAoMTk9UX01PRElGSUVEEAcS",
            "EQoNTk9UX0NBTkNFTExFRBAIEgsKB0dFTkVSSUMQCSIsCg9UcmFuc2FjdGlv",
            "blR5cGUSBwoDQlVZEAESCAoEU0VMTBACEgYKAlNTEAMiLgoIRHVyYXRpb24S",
            "BwoDREFZEAESBwoDR1RDEAISBwoDSU9DEAMSBwoDRk9LEAQiQwoJUHJpY2VU",
            "eXBlEgkKBUxJTUlUEAESCgoGTUFSS0VUEAISDgoKU1RPUF9MSU1JVBADEg8K",
            "C1NUT1BfTUFSS0VUEAQijAEKC0JyYWNrZXRUeXBlEg0KCVNUT1BfT05MWRAB",
            "Eg8KC1RBUkdFVF9PTkxZEAISEwoPVEFSR0VUX0FORF9TVE9QEAMSFAoQU1RP",
            "UF9PTkxZX1NUQVRJQxAEEhYKElRBUkdFVF9PTkxZX1NUQVRJQxAFEhoKFlRB",
            "UkdFVF9BTkRfU1RPUF9TVEFUSUMQBiImCg5PcmRlclBsYWNlbWVudBIKCgZN",
            "QU5VQUwQARIICgRBVVRPEAI="));
      // The names list must follow the field order inside the descriptor bytes, and the six enum
      // types must follow the order in which the nested enums are declared there. The library
      // pairs these entries with fields and enums by position, so reordering, adding or dropping a
      // name breaks that pairing. The empty dependency array means this descriptor may not import
      // any other proto file.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Renlarex.ExchangeOrderNotification), global::Renlarex.ExchangeOrderNotification.Parser, new[]{ "TemplateId", "UserTag", "NotifyType", "IsSnapshot", "IsRithmicInternalMsg", "ReportType", "Status", "BasketId", "OriginalBasketId", "LinkedBasketIds", "FcmId", "IbId", "UserId", "AccountId", "Symbol", "Exchange", "TradeExchange", "TradeRoute", "ExchangeOrderId", "TpExchangeOrderId", "InstrumentType", "Quantity", "Price", "TriggerPrice", "TransactionType", "Duration", "PriceType", "OrigPriceType", "ManualOrAuto", "BracketType", "ConfirmedSize", "ConfirmedTime", "ConfirmedDate", "ConfirmedId", "ModifiedSize", "ModifiedTime", "ModifiedDate", "ModifyId", "CancelledSize", "CancelledTime", "CancelledDate", "CancelledId", "FillPrice", "FillSize", "FillTime", "FillDate", "FillId", "AvgFillPrice", "TotalFillSize", "TotalUnfilledSize", "TriggerId", "TrailByTicks", "TrailByPriceId", "SequenceNumber", "OrigSequenceNumber", "CorSequenceNumber", "Currency", "CountryCode", "Text", "ReportText", "Remarks", "WindowName", "OriginatorWindowName", "CancelAtSsboe", "CancelAtUsecs", "CancelAfterSecs", "Ssboe", "Usecs", "SourceSsboe", "SourceUsecs", "SourceNsecs", "ExchReceiptSsboe", "ExchReceiptNsecs" }, null, new[]{ typeof(global::Renlarex.ExchangeOrderNotification.Types.NotifyType), typeof(global::Renlarex.ExchangeOrderNotification.Types.TransactionType), typeof(global::Renlarex.ExchangeOrderNotification.Types.Duration), typeof(global::Renlarex.ExchangeOrderNotification.Types.PriceType), typeof(global::Renlarex.ExchangeOrderNotification.Types.BracketType), typeof(global::Renlarex.ExchangeOrderNotification.Types.OrderPlacement) }, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
