/*
 * Exception with a fixed message, thrown when there is no space left to add an item.
 */
using System;

namespace Galmevo.EVLibrary
{
    class TexturePackerFullException : Exception
    {
        public TexturePackerFullException() :
            base("There is not enough space to add this item. Consider calling the Clear() method.")
        {
            ;
        }
    }
}
