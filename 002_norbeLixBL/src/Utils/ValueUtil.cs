namespace norbeLix.BL.Utils;

public static class ValueUtil
{
    /// <summary>
    /// Turns boolean spellings into R's TRUE/FALSE. An empty value is FALSE; any other value is
    /// returned trimmed, so validation can still show it.
    /// </summary>
    public static string ValidateAndNormalizeBooleansForR(string? value)
    {
        var trimmed = value?.Trim() ?? "";
        return trimmed.ToLowerInvariant() switch
        {
            "true" or "t" or "yes" or "y" or "1" => "TRUE",
            "false" or "f" or "no" or "n" or "0" or "" => "FALSE",
            _ => trimmed
        };
    }
}
