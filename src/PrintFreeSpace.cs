/*
 * Names the four page sides where free print space can lie.
 */
namespace Galmevo.EVLibrary
{
    public enum PrintFreeSpace { Top, Left, Bottom, Right }
}
