/*
 * Checks a chosen pair of output devices before routing starts. It returns the first failed rule
 * with its user message, or a valid result with no message. All ID comparisons ignore case.
 */
using PelveNor.App.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelveNor.App.Audio;

public sealed record ValidationResult(bool IsValid, string? ErrorMessage);

public static class RoutingValidator
{
    /// <summary>
    /// Checks run in order: both IDs are present, the IDs differ, in VirtualHub mode a virtual
    /// device ID exists that neither output uses, and both A and B are in availableDevices.
    /// Example: A "dev1" and B "DEV1" fail as the same device before availability is checked.
    /// </summary>
    public static ValidationResult Validate(
        RoutingMode mode,
        string? outputAId,
        string? outputBId,
        string? activeVirtualDeviceId,
        IReadOnlyCollection<AudioDeviceInfo> availableDevices)
    {
        if (string.IsNullOrWhiteSpace(outputAId) || string.IsNullOrWhiteSpace(outputBId))
        {
            return new ValidationResult(false, "لطفاً هر دو دستگاه خروجی اول و دوم را انتخاب کنید.");
        }

        if (string.Equals(outputAId, outputBId, StringComparison.OrdinalIgnoreCase))
        {
            return new ValidationResult(false, "خروجی اول و دوم نمی‌توانند یک دستگاه یکسان باشند.");
        }

        if (mode == RoutingMode.VirtualHub)
        {
            if (string.IsNullOrWhiteSpace(activeVirtualDeviceId))
            {
                return new ValidationResult(false, "هیچ درایور صوتی مجازی فعالی برای حالت هاب مجازی یافت نشد.");
            }

            // Outputs that match the virtual device are rejected only in VirtualHub mode;
            // LoopbackMirror skips this rule.
            if (string.Equals(outputAId, activeVirtualDeviceId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(outputBId, activeVirtualDeviceId, StringComparison.OrdinalIgnoreCase))
            {
                return new ValidationResult(false, "دستگاه ورودی مجازی را نمی‌توان به عنوان خروجی صدا انتخاب کرد (جلوگیری از حلقه بازخورد).");
            }
        }

        var aExists = availableDevices.Any(d => string.Equals(d.Id, outputAId, StringComparison.OrdinalIgnoreCase));
        var bExists = availableDevices.Any(d => string.Equals(d.Id, outputBId, StringComparison.OrdinalIgnoreCase));

        if (!aExists)
        {
            return new ValidationResult(false, "دستگاه خروجی اول در دسترس نیست.");
        }

        if (!bExists)
        {
            return new ValidationResult(false, "دستگاه خروجی دوم در دسترس نیست.");
        }

        return new ValidationResult(true, null);
    }
}
