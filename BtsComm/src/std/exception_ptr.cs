/*
 * Managed view of an 8-byte native exception_ptr. op_Assign copies _Right into _this through
 * Module1 only when the destination is non-null. op_Dtor destroys _this without any null check.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace std
{
    [NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct exception_ptr
    {
        [SpecialName]
        public static unsafe void op_Assign(exception_ptr* _this, exception_ptr* _Right)
        {
            if (_this != default(exception_ptr*))
            {
                Module1.__ExceptionPtrCopy((void*)_this, (void*)_Right);
            }
        }

        [SpecialName]
        public static unsafe void op_Dtor(exception_ptr* _this)
        {
            Module1.__ExceptionPtrDestroy((void*)_this);
        }
    }
}
