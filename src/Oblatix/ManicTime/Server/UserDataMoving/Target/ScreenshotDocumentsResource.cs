/*
 * Carries what identifies a screenshot document: the owner's OpenID Connect user id, the
 * environment id, the capture time and a sequence number. Create fills all four mutable properties
 * in one call.
 */
using System;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
    public class ScreenshotDocumentsResource
    {
        public string OpenIdConnectUserId { get; set; }
        public string EnvironmentId { get; set; }
        public DateTimeOffset ScreenshotTime { get; set; }
        public long Sequence { get; set; }

        public static ScreenshotDocumentsResource Create(
            string openIdConnectUserId,
            string environmentId,
            DateTimeOffset screenshotTime,
            long sequence)
        {
            return new ScreenshotDocumentsResource
            {
                OpenIdConnectUserId = openIdConnectUserId,
                EnvironmentId = environmentId,
                ScreenshotTime = screenshotTime,
                Sequence = sequence,
            };
        }
    }
}
