/*
 * A message with its id, sender name, text, creation date and a read flag.
 */
using System;

namespace SolsaVia.Core.Entities
{
    public class Message
    {
        public DateTime CreationDate { get; set; }

        public int Id { get; set; }

        public bool Read { get; set; }

        public string SenderName { get; set; }

        public string Text { get; set; }
    }
}
