#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pbr = global::Google.Protobuf.Reflection;
namespace Renlarex {

  /// <summary>Holder for reflection information generated from request_new_order.proto</summary>
  public static class RequestNewOrderReflection {
    #region Descriptor
    /// <summary>File descriptor for request_new_order.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // This is never null once read, because the static constructor always finishes before the
      // getter runs.
      get { return descriptor; }
    }
    /// <summary>
    /// This is assigned only in the static constructor.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this static constructor once, thread-safely, before any member is used. If
    /// it throws, every later access raises TypeInitializationException.
    /// </summary>
    static RequestNewOrderReflection() {
      // The concatenated pieces form one serialized descriptor, so editing or reordering any piece
      // corrupts it. Change the schema and regenerate instead of editing this text.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChdyZXF1ZXN0X25ld19vcmRlci5wcm90bxIDcnRpIoALCg9SZXF1ZXN0TmV3",
            "T3JkZXISFQoLdGVtcGxhdGVfaWQY47YJIAIoBRISCgh1c2VyX21zZxiYjQgg",
            "AygJEhIKCHVzZXJfdGFnGIe0CSABKAkSFQoLd2luZG93X25hbWUYhbgJIAEo",
            "CRIQCgZmY21faWQYnbMJIAEoCRIPCgVpYl9pZBieswkgASgJEhQKCmFjY291",
            "bnRfaWQYmLMJIAEoCRIQCgZzeW1ib2wYlNwGIAEoCRISCghleGNoYW5nZRiV",
            "3AYgASgJEhIKCHF1YW50aXR5GITrBiABKAUSDwoFcHJpY2UY4t0GIAEoARIX",
            "Cg10cmlnZ2VyX3ByaWNlGP+NCSABKAESQAoQdHJhbnNhY3Rpb25fdHlwZRiD",
            "6wYgASgOMiQucnRpLlJlcXVlc3ROZXdPcmRlci5UcmFuc2FjdGlvblR5cGUS",
            "MQoIZHVyYXRpb24YhesGIAEoDjIdLnJ0aS5SZXF1ZXN0TmV3T3JkZXIuRHVy",
            "YXRpb24SNAoKcHJpY2VfdHlwZRiI6wYgASgOMh4ucnRpLlJlcXVlc3ROZXdP",
            "cmRlci5QcmljZVR5cGUSFQoLdHJhZGVfcm91dGUYkOsGIAEoCRI9Cg5tYW51",
            "YWxfb3JfYXV0bxjWuAkgASgOMiMucnRpLlJlcXVlc3ROZXdPcmRlci5PcmRl",
            "clBsYWNlbWVudBIXCg10cmFpbGluZ19zdG9wGIfLCSABKAgSGAoOdHJhaWxf",
            "YnlfdGlja3MYiMsJIAEoBRIbChF0cmFpbF9ieV9wcmljZV9pZBiJywkgASgF",
            "EhoKEHJlbGVhc2VfYXRfc3Nib2UY97YJIAEoBRIaChByZWxlYXNlX2F0X3Vz",
            "ZWNzGLW3CSABKAUSGQoPY2FuY2VsX2F0X3NzYm9lGJ3LCSABKAUSGQoPY2Fu",
            "Y2VsX2F0X3VzZWNzGJ7LCSABKAUSGwoRY2FuY2VsX2FmdGVyX3NlY3MY+LYJ",
            "IAEoBRIbChFpZl90b3VjaGVkX3N5bWJvbBjTtgkgASgJEh0KE2lmX3RvdWNo",
            "ZWRfZXhjaGFuZ2UY1LYJIAEoCRI+ChRpZl90b3VjaGVkX2NvbmRpdGlvbhjV",
            "tgkgASgOMh4ucnRpLlJlcXVlc3ROZXdPcmRlci5Db25kaXRpb24SQQoWaWZf",
            "dG91Y2hlZF9wcmljZV9maWVsZBjWtgkgASgOMh8ucnRpLlJlcXVlc3ROZXdP",
            "cmRlci5QcmljZUZpZWxkEhoKEGlmX3RvdWNoZWRfcHJpY2UYoLAJIAEoASIk",
            "Cg9UcmFuc2FjdGlvblR5cGUSBwoDQlVZEAESCAoEU0VMTBACIiYKDk9yZGVy",
            "UGxhY2VtZW50EgoKBk1BTlVBTBABEggKBEFVVE8QAiIuCghEdXJhdGlvbhIH",
            "CgNEQVkQARIHCgNHVEMQAhIHCgNJT0MQAxIHCgNGT0sQBCJwCglQcmljZVR5",
            "cGUSCQoFTElNSVQQARIKCgZNQVJLRVQQAhIOCgpTVE9QX0xJTUlUEAMSDwoL",
            "U1RPUF9NQVJLRVQQBBIVChFNQVJLRVRfSUZfVE9VQ0hFRBAFEhQKEExJTUlU",
            "X0lGX1RPVUNIRUQQBiJNCgpQcmljZUZpZWxkEg0KCUJJRF9QUklDRRABEg8K",
            "C09GRkVSX1BSSUNFEAISDwoLVFJBREVfUFJJQ0UQAxIOCgpMRUFOX1BSSUNF",
            "EAQigwEKCUNvbmRpdGlvbhIMCghFUVVBTF9UTxABEhAKDE5PVF9FUVVBTF9U",
            "TxACEhAKDEdSRUFURVJfVEhBThADEhkKFUdSRUFURVJfVEhBTl9FUVVBTF9U",
            "TxAEEg8KC0xFU1NFUl9USEFOEAUSGAoUTEVTU0VSX1RIQU5fRVFVQUxfVE8Q",
            "Bg=="));
      // The name array must follow the message's field order in the descriptor, and the type array
      // must follow its nested enum order. A mismatch fails when the type is first initialized,
      // not at compile time. The empty array means this file imports no other descriptors.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Renlarex.RequestNewOrder), global::Renlarex.RequestNewOrder.Parser, new[]{ "TemplateId", "UserMsg", "UserTag", "WindowName", "FcmId", "IbId", "AccountId", "Symbol", "Exchange", "Quantity", "Price", "TriggerPrice", "TransactionType", "Duration", "PriceType", "TradeRoute", "ManualOrAuto", "TrailingStop", "TrailByTicks", "TrailByPriceId", "ReleaseAtSsboe", "ReleaseAtUsecs", "CancelAtSsboe", "CancelAtUsecs", "CancelAfterSecs", "IfTouchedSymbol", "IfTouchedExchange", "IfTouchedCondition", "IfTouchedPriceField", "IfTouchedPrice" }, null, new[]{ typeof(global::Renlarex.RequestNewOrder.Types.TransactionType), typeof(global::Renlarex.RequestNewOrder.Types.OrderPlacement), typeof(global::Renlarex.RequestNewOrder.Types.Duration), typeof(global::Renlarex.RequestNewOrder.Types.PriceType), typeof(global::Renlarex.RequestNewOrder.Types.PriceField), typeof(global::Renlarex.RequestNewOrder.Types.Condition) }, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
