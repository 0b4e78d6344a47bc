namespace DorraTra.Platform.Native
{
    /// <summary>내장 DLL 을 올리지 못한 까닭.</summary>
    public enum NativeLoadFailure
    {
        None,
        /// <summary>빌드에 실리지 않음.</summary>
        Missing,
        /// <summary>풀거나 올리다 실패.</summary>
        LoadFailed,
        /// <summary>올렸지만 계약(ABI) 판이 맞지 않음.</summary>
        AbiMismatch,
    }
}
