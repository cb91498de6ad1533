/*
 * Converts Recipient values to lowercase wire tokens and back; parsing is case-sensitive, accepts
 * extra aliases, and yields null for null or unknown input.
 */
namespace TelsaVik.Core.Generation;

public static class RecipientWire
{
    public static string ToWire(this Recipient recipient)
    {
        switch (recipient)
        {
            case Recipient.Friend:
                return "friend";
            case Recipient.Work:
                return "work";
            case Recipient.Business:
                return "business";
            // Client, and any value without its own case, becomes "client".
            default:
                return "client";
        }
    }

    public static Recipient? FromWire(string? value)
    {
        return value switch
        {
            "friend" => Recipient.Friend,
            "client" => Recipient.Client,
            "work" or "colleague" => Recipient.Work,
            "business" or "partner" => Recipient.Business,
            _ => null,
        };
    }
}
