namespace CONTROLInstaller {
    // インストールの同意画面

    public class Form1 : AgreementForm {

        public Form1() : base("CONTROL インストール", "CONTROL のインストールに同意しますか？") {
        }
    }
}
