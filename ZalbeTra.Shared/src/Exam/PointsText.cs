/*
 * Formats scores for Vietnamese display. The value is rounded half away from zero to two decimals,
 * trailing zeros are dropped and a comma is the decimal mark, so 3.456 shows "3,46" and 2 shows
 * "2".
 */
using System;
using System.Globalization;

namespace ZalbeTra.Shared.Exam;

public static class PointsText
{
    private static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");

    public static string Number(double value)
    {
        value = Math.Round(value, 2, MidpointRounding.AwayFromZero);
        return value.ToString("0.##", Vi);
    }

    public static string Points(double value) => Number(value) + " điểm";
}
