/*
 * Holds a named person's chart and gender together.
 */
using SoulFormula.Astro;

namespace SoulFormula.Core
{
    public sealed class Person
    {
        public string Name;
        public Formula Formula;
        public Gender Gender;
    }
}
