namespace PelvaLia.Core.Suite;

    /// <summary>
    /// The answerer half of the suite handshake, for the app that wins the bind contest and therefore listens — SnapSermons today.
    /// Without it a genuine PelvaLia bind was answered by nobody: the suite-mesh handshake gets one shot per connection,
    /// and the responder refuses the connection the instant it receives anything but a valid answer, so an unanswered
    /// <c>hello</c> was a guaranteed dead end.
    /// PelvaLia's answer is honest: the receiving Mac checks it against the pairing it holds for this peer name. A stranger who
    /// knows only the magic bytes produces an answer that fails that check, so answering does not change what the handshake
    /// proves — it only stops a paired peer being refused.
    /// </summary>
    public static class SuiteMeshPairingHandshake
    {
        /// <summary>Derive the secret from the code SnapSermons is showing, and answer its bootstrap challenge with it.</summary>
        public static (byte[] Answer, byte[] Secret) AnswerBootstrap(string code, byte[] nonce, byte[] salt, string peerName)
        {
            // The secret is returned with the answer so the caller can keep it for later
            // reconnects. Nothing is stored here.
            var secret = SuitePairing.DeriveSecret(code, salt, "com.snapsermons.app");
            // The pairing built here is never persisted — it is only who we say we are for this one answer.
            var us = new SuitePairing(peerName, SuiteCapability.Display, secret);
            // The challenge and the pairing both claim Display, so the answer is computed for that
            // one capability.
            var answer = SuiteHandshake.Answer(new SuiteHandshake.Challenge(nonce, SuiteCapability.Display), us);
            return (answer, secret);
        }

        /// <summary>Answer a reconnect challenge with the secret still held for this peer name.</summary>
        public static byte[] AnswerReconnect(byte[] nonce, byte[] storedSecret, string peerName)
        {
            // The stored secret is used exactly as held. Nothing is derived again, so a reconnect
            // only works while that secret matches the one the other side kept.
            var us = new SuitePairing(peerName, SuiteCapability.Display, storedSecret);
            return SuiteHandshake.Answer(new SuiteHandshake.Challenge(nonce, SuiteCapability.Display), us);
        }
    }
