/*
 * Defines a License class with a wrapper object per instance, a write-only package name and a
 * static flag shared by all instances, plus an enum of license outcomes.
 */
using System;
using ToolsetSWLicenseWrapper;

namespace ValteMex.License.ClassicLicense
{
    public class License

    {
        private LicenseWrapper license = new LicenseWrapperClass();
        private String packageName;
        /// <summary>
        /// Null means not yet set; being static, one value is shared by every License instance.
        /// </summary>
        private static bool? isEE = null;

        public string PackageName
        {
            // There is no getter, so callers can set the package name but cannot read it back.
            set { packageName = value; }
        }
    }

    public enum LicenseStatus
    {
        Licensed,
        InvalidPackage,
        EvaluationExpired,
        TempKeyExpired,
        NotLicensed
    }
}
