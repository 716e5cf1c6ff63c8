/*
 * Stands in for the WhatsApp message service, which can't be had here: instead of sending the
 * message to the phone, it prints the phone and the message on the server's console.
 */
static class WhatsApp
{
    public static void Send(string phone, string message) =>
        Console.WriteLine($"[WhatsApp] {phone}: {message}");
}
