/*
 * Defines an immutable value type pairing an action, a recipient and a subject as strings, with no
 * validation of their content.
 */
using System;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Data.Sqlite;
using Microsoft.VisualBasic;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using MimeKit;
using HtmlAgilityPack;

namespace B2BMiner
{
    /// <summary>
    /// Positional record syntax gives it init-only properties and equality that compares all three
    /// strings by value.
    /// </summary>
    public sealed record BusinessEmailReceipt(string Action, string Recipient, string Subject);
}
