/*
 * Delivery states used to track received and outgoing text messages.
 */
namespace Couplet.Core;

public enum TextStatus { Received, Sending, Sent, Failed }
