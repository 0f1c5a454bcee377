/*
 * Result of one AI chat request: reply, remaining credits or error.
 */
namespace AtlasPlatform {
    public struct AiChatReply { public bool Success; public string Reply; public int CreditsLeft; public string Error; }
}
