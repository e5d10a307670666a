namespace nanoRoverMath.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("nanoRoverMath.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }
        public static string button_gohome_Text
        {
            get
            {
                return ResourceManager.GetString("button_gohome_Text", resourceCulture);
            }
        }
        public static string button1_New_Text
        {
            get
            {
                return ResourceManager.GetString("button1_New_Text", resourceCulture);
            }
        }

        public static string button1_Open_Text
        {
            get
            {
                return ResourceManager.GetString("button1_Open_Text", resourceCulture);
            }
        }
        public static string button1_Save_Text
        {
            get
            {
                return ResourceManager.GetString("button1_Save_Text", resourceCulture);
            }
        }
        public static string button2_Copy_Text
        {
            get
            {
                return ResourceManager.GetString("button2_Copy_Text", resourceCulture);
            }
        }
        public static string button2_Text
        {
            get
            {
                return ResourceManager.GetString("button2_Text", resourceCulture);
            }
        }
        public static string buttonCancel_Text
        {
            get
            {
                return ResourceManager.GetString("buttonCancel_Text", resourceCulture);
            }
        }
        public static string buttonDown_Text
        {
            get
            {
                return ResourceManager.GetString("buttonDown_Text", resourceCulture);
            }
        }
        public static string buttonFClose_Text
        {
            get
            {
                return ResourceManager.GetString("buttonFClose_Text", resourceCulture);
            }
        }
        public static string buttonFOpen_Text
        {
            get
            {
                return ResourceManager.GetString("buttonFOpen_Text", resourceCulture);
            }
        }
        public static string buttonLeft_Text
        {
            get
            {
                return ResourceManager.GetString("buttonLeft_Text", resourceCulture);
            }
        }
        public static string buttonOK_Text
        {
            get
            {
                return ResourceManager.GetString("buttonOK_Text", resourceCulture);
            }
        }
        public static string buttonPenDown_Text
        {
            get
            {
                return ResourceManager.GetString("buttonPenDown_Text", resourceCulture);
            }
        }
        public static string buttonPenUp_Text
        {
            get
            {
                return ResourceManager.GetString("buttonPenUp_Text", resourceCulture);
            }
        }
        public static string buttonRight_Text
        {
            get
            {
                return ResourceManager.GetString("buttonRight_Text", resourceCulture);
            }
        }
        public static string buttonSettingCoordinate_Text
        {
            get
            {
                return ResourceManager.GetString("buttonSettingCoordinate_Text", resourceCulture);
            }
        }
        public static string buttonStop_Text
        {
            get
            {
                return ResourceManager.GetString("buttonStop_Text", resourceCulture);
            }
        }
        public static string buttonUp_Text
        {
            get
            {
                return ResourceManager.GetString("buttonUp_Text", resourceCulture);
            }
        }
        public static string caribration_Text
        {
            get
            {
                return ResourceManager.GetString("caribration_Text", resourceCulture);
            }
        }
        public static string connectLabel_Text
        {
            get
            {
                return ResourceManager.GetString("connectLabel_Text", resourceCulture);
            }
        }
        public static string dataGridColumnHeader1_Text
        {
            get
            {
                return ResourceManager.GetString("dataGridColumnHeader1_Text", resourceCulture);
            }
        }
        public static string dataGridColumnHeader2_Text
        {
            get
            {
                return ResourceManager.GetString("dataGridColumnHeader2_Text", resourceCulture);
            }
        }
        
        public static string dataGridColumnHeader3_Text
        {
            get
            {
                return ResourceManager.GetString("dataGridColumnHeader3_Text", resourceCulture);
            }
        }
        public static string dataGridColumnHeader4_Text
        {
            get
            {
                return ResourceManager.GetString("dataGridColumnHeader4_Text", resourceCulture);
            }
        }
        public static string dataGridColumnHeader5_Text
        {
            get
            {
                return ResourceManager.GetString("dataGridColumnHeader5_Text", resourceCulture);
            }
        }
        public static string dataGridColumnHeader6_Text
        {
            get
            {
                return ResourceManager.GetString("dataGridColumnHeader6_Text", resourceCulture);
            }
        }
        public static string dataGridColumnHeader7_Enum1Text
        {
            get
            {
                return ResourceManager.GetString("dataGridColumnHeader7_Enum1Text", resourceCulture);
            }
        }
        public static string dataGridColumnHeader7_Enum2Text
        {
            get
            {
                return ResourceManager.GetString("dataGridColumnHeader7_Enum2Text", resourceCulture);
            }
        }
        public static string dataGridColumnHeader7_Text
        {
            get
            {
                return ResourceManager.GetString("dataGridColumnHeader7_Text", resourceCulture);
            }
        }
        public static string dataGridContextMenu1_Text
        {
            get
            {
                return ResourceManager.GetString("dataGridContextMenu1_Text", resourceCulture);
            }
        }
        public static string dataGridContextMenu2_Text
        {
            get
            {
                return ResourceManager.GetString("dataGridContextMenu2_Text", resourceCulture);
            }
        }
        public static string drawSpeed_Text
        {
            get
            {
                return ResourceManager.GetString("drawSpeed_Text", resourceCulture);
            }
        }
        public static string drawSpeedHigh_Text
        {
            get
            {
                return ResourceManager.GetString("drawSpeedHigh_Text", resourceCulture);
            }
        }
        public static string drawSpeedLow_Text
        {
            get
            {
                return ResourceManager.GetString("drawSpeedLow_Text", resourceCulture);
            }
        }

        public static string exeBtnText_1
        {
            get
            {
                return ResourceManager.GetString("exeBtnText_1", resourceCulture);
            }
        }
        public static string exeBtnText_2
        {
            get
            {
                return ResourceManager.GetString("exeBtnText_2", resourceCulture);
            }
        }
        public static string exeBtnText_3
        {
            get
            {
                return ResourceManager.GetString("exeBtnText_3", resourceCulture);
            }
        }
        public static string expressionError_Text
        {
            get
            {
                return ResourceManager.GetString("expressionError_Text", resourceCulture);

            }
        }
        public static string fileDlg_Text
        {
            get
            {
                return ResourceManager.GetString("fileDlg_Text", resourceCulture);
            }
        }
        public static string fileSampleLoad_Text
        {
            get
            {
                return ResourceManager.GetString("fileSampleLoad_Text", resourceCulture);
            }
        }
        public static string fileSaveError_Text
        {
            get
            {
                return ResourceManager.GetString("fileSaveError_Text", resourceCulture);
            }
        }
        public static string label_Copy1_Text
        {
            get
            {
                return ResourceManager.GetString("label_Copy1_Text", resourceCulture);
            }
        }
        public static string label_Copy2_Text
        {
            get
            {
                return ResourceManager.GetString("label_Copy2_Text", resourceCulture);
            }
        }
        public static string label_Copy4_Text
        {
            get
            {
                return ResourceManager.GetString("label_Copy4_Text", resourceCulture);
            }
        }
        public static string label_Copy5_Text
        {
            get
            {
                return ResourceManager.GetString("label_Copy5_Text", resourceCulture);
            }
        }
        public static string label_Copy5dir_Text
        {
            get
            {
                return ResourceManager.GetString("label_Copy5dir_Text", resourceCulture);
            }
        }
        public static string label_Copy5y_Text
        {
            get
            {
                return ResourceManager.GetString("label_Copy5y_Text", resourceCulture);
            }
        }
        public static string label1_ComboBoxItem1_Text
        {
            get
            {
                return ResourceManager.GetString("label1_ComboBoxItem1_Text", resourceCulture);
            }
        }
        public static string label1_ComboBoxItem2_Text
        {
            get
            {
                return ResourceManager.GetString("label1_ComboBoxItem2_Text", resourceCulture);
            }
        }
        public static string label1_Text
        {
            get
            {
                return ResourceManager.GetString("label1_Text", resourceCulture);
            }
        }
        public static string label2_Copy10_Text
        {
            get
            {
                return ResourceManager.GetString("label2_Copy10_Text", resourceCulture);
            }
        }
        public static string label2_Copy3_Text
        {
            get
            {
                return ResourceManager.GetString("label2_Copy3_Text", resourceCulture);
            }
        }
        public static string label2_Copy4_Text
        {
            get
            {
                return ResourceManager.GetString("label2_Copy4_Text", resourceCulture);
            }
        }
        public static string label2_Copy8_Text
        {
            get
            {
                return ResourceManager.GetString("label2_Copy8_Text", resourceCulture);
            }
        }
        public static string label2_Copy9_Text
        {
            get
            {
                return ResourceManager.GetString("label2_Copy9_Text", resourceCulture);
            }
        }
        public static string label3_Text
        {
            get
            {
                return ResourceManager.GetString("label3_Text", resourceCulture);
            }
        }
        public static string label5_Copy_Text
        {
            get
            {
                return ResourceManager.GetString("label5_Copy_Text", resourceCulture);
            }
        }
        public static string label5_Copy1_Text
        {
            get
            {
                return ResourceManager.GetString("label5_Copy1_Text", resourceCulture);
            }
        }
        public static string label5_Copy2_Text
        {
            get
            {
                return ResourceManager.GetString("label5_Copy2_Text", resourceCulture);
            }
        }
        public static string label5_Copy3_Text
        {
            get
            {
                return ResourceManager.GetString("label5_Copy3_Text", resourceCulture);
            }
        }
        public static string label5_Copy4_Text
        {
            get
            {
                return ResourceManager.GetString("label5_Copy4_Text", resourceCulture);
            }
        }
        public static string label5_Copy5_Text
        {
            get
            {
                return ResourceManager.GetString("label5_Copy5_Text", resourceCulture);
            }
        }
        public static string label5_Text
        {
            get
            {
                return ResourceManager.GetString("label5_Text", resourceCulture);
            }
        }
        public static string labelH_Tex
        {
            get
            {
                return ResourceManager.GetString("labelH_Tex", resourceCulture);
            }
        }
        public static string labelV_Text
        {
            get
            {
                return ResourceManager.GetString("labelV_Text", resourceCulture);
            }
        }
        public static string motorLabel_Text
        {
            get
            {
                return ResourceManager.GetString("motorLabel_Text", resourceCulture);
            }
        }
        public static string nanoCarib_ApplyText
        {
            get
            {
                return ResourceManager.GetString("nanoCarib_ApplyText", resourceCulture);
            }
        }
        public static string nanoCarib_CommunicationErrorText
        {
            get
            {
                return ResourceManager.GetString("nanoCarib_CommunicationErrorText", resourceCulture);
            }
        }
        public static string nanoCarib_Error1
        {
            get
            {
                return ResourceManager.GetString("nanoCarib_Error1", resourceCulture);
            }
        }
        public static string nanoCarib_ExecText1
        {
            get
            {
                return ResourceManager.GetString("nanoCarib_ExecText1", resourceCulture);
            }
        }
        public static string nanoCarib_ExecText2
        {
            get
            {
                return ResourceManager.GetString("nanoCarib_ExecText2", resourceCulture);
            }
        }
        public static string nanoCarib_labelWHeelArcLength
        {
            get
            {
                return ResourceManager.GetString("nanoCarib_labelWHeelArcLength", resourceCulture);
            }
        }
        public static string nanoCarib_labelWHeelDepth
        {
            get
            {
                return ResourceManager.GetString("nanoCarib_labelWHeelDepth", resourceCulture);
            }
        }
        public static string nanoCarib_mm
        {
            get
            {
                return ResourceManager.GetString("nanoCarib_mm", resourceCulture);
            }
        }
        public static string nanoCarib_Reset
        {
            get
            {
                return ResourceManager.GetString("nanoCarib_Reset", resourceCulture);
            }
        }
        public static string nanoCarib_RnStopText
        {
            get
            {
                return ResourceManager.GetString("nanoCarib_RnStopText", resourceCulture);
            }
        }
        public static string nanoCarib_RunText1
        {
            get
            {
                return ResourceManager.GetString("nanoCarib_RunText1", resourceCulture);
            }
        }
        public static string nanoCarib_RunText2
        {
            get
            {
                return ResourceManager.GetString("nanoCarib_RunText2", resourceCulture);
            }
        }
        public static string nanoCarib_RunText3
        {
            get
            {
                return ResourceManager.GetString("nanoCarib_RunText3", resourceCulture);
            }
        }        public static string nanoCarib_RunText4
        {
            get
            {
                return ResourceManager.GetString("nanoCarib_RunText4", resourceCulture);
            }
        }
        public static string nanoCarib_Title
        {
            get
            {
                return ResourceManager.GetString("nanoCarib_Title", resourceCulture);
            }
        }
        public static string radioButtonLiner_Text
        {
            get
            {
                return ResourceManager.GetString("radioButtonLiner_Text", resourceCulture);
            }
        }
        public static string radioButtonRadius_Text
        {
            get
            {
                return ResourceManager.GetString("radioButtonRadius_Text", resourceCulture);
            }
        }
        public static string scaraCarib_Dir
        {
            get
            {
                return ResourceManager.GetString("scaraCarib_Dir", resourceCulture);
            }
        }
        public static string scaraCarib_DlgTitle
        {
            get
            {
                return ResourceManager.GetString("scaraCarib_DlgTitle", resourceCulture);
            }
        }
        public static string scaraCarib_Error1
        {
            get
            {
                return ResourceManager.GetString("scaraCarib_Error1", resourceCulture);

            }
        }
        public static string scaraCarib_Error2
        {
            get
            {
                return ResourceManager.GetString("scaraCarib_Error2", resourceCulture);

            }
        }
        public static string scaraCarib_Pos
        {
            get
            {
                return ResourceManager.GetString("scaraCarib_Pos", resourceCulture);
            }
        }
        public static string scaraCarib_Title
        {
            get
            {
                return ResourceManager.GetString("scaraCarib_Title", resourceCulture);
            }
        }
        public static string scaraCaribDir_Sel1
        {
            get
            {
                return ResourceManager.GetString("scaraCaribDir_Sel1", resourceCulture);
            }
        }
        public static string scaraCaribDir_Sel2
        {
            get
            {
                return ResourceManager.GetString("scaraCaribDir_Sel2", resourceCulture);
            }
        }
        public static string scaraCaribDir_Sel3
        {
            get
            {
                return ResourceManager.GetString("scaraCaribDir_Sel3", resourceCulture);
            }
        }
        public static string scaraCaribDir_Sel4
        {
            get
            {
                return ResourceManager.GetString("scaraCaribDir_Sel4", resourceCulture);
            }
        }
        public static string scaraDrawAlert_Text
        {
            get
            {
                return ResourceManager.GetString("scaraDrawAlert_Text", resourceCulture);
            }
        }
        public static string textBoxAccel_Text
        {
            get
            {
                return ResourceManager.GetString("textBoxAccel_Text", resourceCulture);
            }
        }
        public static string textBoxSpeed_Text
        {
            get
            {
                return ResourceManager.GetString("textBoxSpeed_Text", resourceCulture);
            }
        }
        public static string trasnport_Text
        {
            get
            {
                return ResourceManager.GetString("trasnport_Text", resourceCulture);
            }
        }
    }
}
