/*
 * Mutable holder for a name, an address and a send flag, whose strings start empty rather than
 * null.
 */
using System.Windows;
using System.Windows.Controls;

namespace B2BMiner
{
    public sealed class RecipientChoice
    {
        public string Name { get; set; } = "";
        public string Address { get; set; } = "";
        public bool Send { get; set; }
    }
}
