/*
 * Tests that StringCipher round-trips text and that ProcessExtension returns exit codes, captures
 * output and ends a process on cancellation.
 */
using SimplDeploy.Diagnostics;
using SimplDeploy.Security.Cryptography;
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace SimplDeploy.Tests
{
    public class HelperTests
    {
        [Fact]
        public void CipherRoundTripsAndAWrongPassPhraseDoesNotReveal()
        {
            var encrypted = StringCipher.Encrypt("secret password", "key");

            // The output is Base64 of random and encrypted bytes, so the plain word must not show
            // up in it.
            Assert.DoesNotContain("secret", encrypted);
            Assert.Equal("secret password", StringCipher.Decrypt(encrypted, "key"));
            // A wrong pass phrase either fails the padding check with CryptographicException or
            // decrypts to other text. The test accepts either outcome.
            try
            {
                Assert.NotEqual("secret password", StringCipher.Decrypt(encrypted, "other key"));
            }
            catch (CryptographicException)
            {
            }
        }

        [Fact]
        public void ProcessExitCodeIsReturnedWithItsOutput()
        {
            // Needs a Unix-like shell, which writes one line to each stream and exits with 3.
            var exitCode = ProcessExtension.StartProcessAndWait("/bin/sh", "-c \"echo out; echo err >&2; exit 3\"", CancellationToken.None, out var stdOut, out var stdErr);

            Assert.Equal(3, exitCode);
            // Trim drops the line break AppendLine adds.
            Assert.Equal("out", stdOut.Trim());
            Assert.Equal("err", stdErr.Trim());
        }

        [Fact]
        public void CancelEndsTheProcess()
        {
            var watch = Stopwatch.StartNew();
            // The token cancels after 300 ms. The registration then kills sleep, and the wait
            // throws.
            using (var source = new CancellationTokenSource(300))
            {
                Assert.ThrowsAny<OperationCanceledException>(() => ProcessExtension.StartProcessAndWait("/bin/sleep", "30", source.Token));
            }

            // The ten-second bound, well short of the thirty-second sleep, shows the process was
            // killed rather than left to finish.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
        }
    }
}
