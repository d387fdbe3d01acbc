/*
 * Version numbers of a product, as four parts and as one Version.
 */
using System;

namespace Welrovan.Environment
{
    public interface IProductVesion
    {
		int Major { get; }
        int Minor { get; }
        int Build { get; }
        int Revision { get; }
        Version Version { get; }
    }
}
