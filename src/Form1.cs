/*
 * Declares an empty internal Form1 class holding only a components field.
 */
namespace EfSignalRClient
{
    internal class Form1
    {
        private System.ComponentModel.IContainer components;

        public Form1()
        {
        }
    }
}
