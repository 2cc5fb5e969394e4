[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Product.Tests")]
