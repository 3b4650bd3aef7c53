/*
 * Ties a Document and a Machine to an item with a label, and declares an Open call whose read-only
 * flag defaults to false.
 */
using System;

namespace Dradetor
{
    public interface ITechItem
    {
        Id ID { get; }
        Document Item { get; }
        Machine Machine { get; set; }
        String Label { get; }
        bool Open(bool iReadOnly = false);
    }
}
