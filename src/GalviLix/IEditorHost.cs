namespace GalviLix
{
    /// <summary>O que o controlador e a ponte serial pedem da janela: saber se o editor carregou e rodar JS nele.</summary>
    public interface IEditorHost
    {
        bool EditorLoaded { get; }
        void RunJs(string script);
    }
}
