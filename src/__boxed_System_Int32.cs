/*
 * Reference type holding one int, so the value can be shared by reference.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;

class __boxed_System_Int32
{
    public int m_value;
}
