/*
 * Checks licensing against the licence server URL that GoogleStandInFixture points at the local
 * server. Activation is refused and leaves the program in the free edition. A trial counts down 14
 * days from a first-start timestamp kept in trial.dat. The free edition caps email slots and file
 * lists at 100 until CommercialModePolicy is configured as licensed. These tests change the real
 * config folder and the global policy instance, so each test puts back what it changes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GmailBackupTool.Common.Models;
using GmailBackupTool.Core.Licensing;
using GmailBackupTool.Core.Services;
using Xunit;

namespace GmailBackupTool.Tests
{
    [Collection("Google")]
    public class LicensingTests
    {
        private static readonly string LicensePath = Path.Combine(AppSettings.ConfigFolder, "license.dat");
        private static readonly string TrialPath = Path.Combine(AppSettings.ConfigFolder, "trial.dat");

        /// <summary>
        /// The fixture argument is unused; taking it makes xUnit start the server and set the URLs
        /// before the test runs.
        /// </summary>
        public LicensingTests(GoogleStandInFixture google) { }

        [Fact]
        public async Task Activation_IsRefusedByTheServer_AndLeavesTheFreeEdition()
        {
            var service = new LicenseService();
            Assert.False(new AppSettings().DisableLicenseModeForTesting);

            var refused = await service.ActivateAsync("ABCD-EFGH-IJKL");
            Assert.True(refused.IsFailure);
            Assert.Equal("This licence server stand-in refuses every licence key.", refused.ErrorMessage);
            // A refused activation must leave no licence file behind, so a later load finds
            // nothing.
            Assert.False(File.Exists(LicensePath));
            Assert.Null(await service.LoadLocalLicenseAsync());
            Assert.False(service.IsActivated);
            Assert.True(CommercialModePolicy.Instance.IsFreeEdition);

            // A key that holds only whitespace counts as missing.
            Assert.Equal("License key is required.", (await service.ActivateAsync("  ")).ErrorMessage);
            Assert.True((await service.DeactivateAsync()).IsFailure);
        }

        [Fact]
        public void Trial_CountsDownFromFirstStart_AndExpires()
        {
            // On a machine where the program never ran, the Config folder does not exist yet: the trial creates it.
            if (File.Exists(TrialPath))
                File.Delete(TrialPath);
            try
            {
                var service = new LicenseService();
                // The first call writes trial.dat with the current time, which gives the full 14
                // days.
                Assert.True(service.IsTrialAllowed());
                Assert.True(File.Exists(TrialPath));
                Assert.Equal(14, service.TrialDaysRemaining());

                // 14 - 10.5 leaves 3.5 days, reported as 4, so a day that has started counts as a
                // whole day.
                File.WriteAllText(TrialPath, DateTime.UtcNow.AddDays(-10.5).ToString("o", CultureInfo.InvariantCulture));
                Assert.Equal(4, service.TrialDaysRemaining());
                Assert.True(service.IsTrialAllowed());

                File.WriteAllText(TrialPath, DateTime.UtcNow.AddDays(-15).ToString("o", CultureInfo.InvariantCulture));
                // Once the trial is past its end, the count stops at 0 and does not go negative.
                Assert.Equal(0, service.TrialDaysRemaining());
                Assert.False(service.IsTrialAllowed());
            }
            finally
            {
                if (File.Exists(TrialPath))
                    File.Delete(TrialPath);
            }
        }

        [Fact]
        public void FreeEdition_LimitsEmails_UntilLicensed()
        {
            // A policy built for the free edition and kept apart from the global instance, which
            // the rest of the test reconfigures.
            var limiter = new FreeTierEmailLimiter(new CommercialModePolicy(false));
            for (int i = 0; i < 100; i++)
                Assert.True(limiter.TryAcquireSlot());
            // The 101st request is refused; releasing one slot lets the next request succeed.
            Assert.False(limiter.TryAcquireSlot());
            Assert.True(limiter.IsLimitReached);
            limiter.ReleaseSlot();
            Assert.True(limiter.TryAcquireSlot());

            var files = Enumerable.Range(0, 130).Select(i => $"mail{i:000}.eml").ToList();
            // The global instance is still the free edition here, so only mail000.eml to
            // mail099.eml are kept, in order.
            Assert.Equal(files.Take(100), CommercialModePolicy.Instance.LimitEmailFiles(files));
            CommercialModePolicy.Configure(true);
            try
            {
                Assert.Equal(130, CommercialModePolicy.Instance.LimitEmailFiles(files).Count);
                Assert.True(new FreeTierEmailLimiter(CommercialModePolicy.Instance).TryAcquireSlot());
            }
            finally
            {
                // Restores the global policy so later tests see the free edition.
                CommercialModePolicy.Configure(false);
            }
        }
    }
}
