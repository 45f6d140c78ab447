/*
 * Declares a mail contact pairing a display name with an address.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using MimeKit.Text;

namespace B2BMiner;

public sealed record MailContact(string Name, string Address);
