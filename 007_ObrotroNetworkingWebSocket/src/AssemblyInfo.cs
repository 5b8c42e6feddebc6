using System.Runtime.CompilerServices;

// The tests reach the framing classes (SendStream, ReceiveStream) directly.
[assembly: InternalsVisibleTo("Obrotro.Tests")]
