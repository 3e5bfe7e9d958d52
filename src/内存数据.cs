// The namespace src/__.cs and src/__.2.cs import; they call nothing from it.
namespace 内存数据
{
}
