namespace SslVpnClient.Mac.Native;

/// <summary>
/// Struct layouts shared with the native bridge. The managed callback reads
/// these directly to build the platform dialog.
/// </summary>
internal static class OpenConnectAuthStructs
{
    // Form option types.
    public const int FormOptText = 1;      // OC_FORM_OPT_TEXT
    public const int FormOptPassword = 2;  // OC_FORM_OPT_PASSWORD

    // Return codes for the auth form callback.
    public const int FormResultOk = 0;
    /// <summary>
    /// Any nonzero result other than FormResultOk is treated by callers as a failure code.
    /// </summary>
    public const int FormResultErr = -1;   // OC_FORM_RESULT_ERR

    /// <summary>
    /// An authentication form delivered by the native layer. All fields are
    /// pointers to native memory.
    /// </summary>
    public struct OcAuthForm
    {
        /// <summary>
        /// Field order and types fix the offsets the native side writes, so reordering, inserting
        /// or resizing any field misreads every field after it.
        /// </summary>
        public nint Banner;
        public nint Message;
        public nint Error;
        public nint AuthId;
        public nint Method;
        public nint Action;
        // Head of the (singly-linked) list of form fields.
        public nint Opts;
        // The authgroup select field, delivered separately.
        public nint AuthgroupOpt;
        public int AuthgroupSelection;
    }

    /// <summary>
    /// One node in the singly-linked list of fields the server wants the user
    /// to fill in.
    /// </summary>
    public struct OcFormOpt
    {
        /// <summary>
        /// Each nint is pointer-sized on the running platform; a Next of zero ends the list.
        /// </summary>
        public nint Next;                  // next node
        public int Type;                   // form option type
        public nint Name;                  // field identifier
        public nint Label;                 // user-visible prompt
        public nint Value;                 // pre-filled value
        public uint Flags;
        /// <summary>
        /// Kept so the struct size and any offsets after Flags still match the native layout, even
        /// though nothing here reads it.
        /// </summary>
        public nint Reserved;
    }
}
