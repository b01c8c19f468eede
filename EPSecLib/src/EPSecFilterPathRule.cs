/*
 * After SetFilterRules, each entry's status is overwritten with the native result at the same
 * index.
 */
using System;

namespace EPSecLib
{
    public struct EPSecFilterPathRule
    {
        public String path;
        public bool recursive;
        public EPSecStatus status;
    }
}
