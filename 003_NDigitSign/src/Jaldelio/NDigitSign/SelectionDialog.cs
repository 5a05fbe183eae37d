/*
 * Modal list dialog that shows whatever an enumerator yields, one row per object, with the object
 * itself stored as the row's tag. The chosen object comes back through SelectedItem after OK.
 * Slots get image 0 and all other objects image 1. The title and column header switch to slot or
 * certificate wording based on the last enumerated object, so mixed input is labelled by its final
 * item. Double-clicking a certificate row opens a certificate viewer instead of choosing it.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using Jaldelio.NCryptoki;

namespace Jaldelio.NDigitSign
{
   public class SelectionDialog : Form
   {
      Object selectedObject;
      private System.ComponentModel.IContainer components;
      private System.Windows.Forms.ListView listView1;
      private System.Windows.Forms.Button button1;
      private System.Windows.Forms.Button button2;
      private System.Windows.Forms.ImageList imageList1;
      private System.Windows.Forms.ColumnHeader columnHeader1;

      public SelectionDialog(IEnumerator en)
      {
         InitializeComponent();
         Object obj = null;

         // The enumerator is consumed here, so it must be positioned before its first item, and
         // the caller cannot reuse it afterwards.
         while (en.MoveNext()) {
            obj = en.Current;
            listView1.Items.Add(obj.ToString(), obj is Slot ? 0 : 1).Tag=obj;
         }
         if (listView1.Items.Count > 0)
         {
            if (obj is Slot)
            {
               Text = I18N.strings.GetString("selectSlot");
               listView1.Columns[0].Text = I18N.strings.GetString("slot");
            }
            else
            {
               Text = I18N.strings.GetString("selectCertificate");
               listView1.Columns[0].Text = I18N.strings.GetString("certificate");
            }
         }
      }

      private void button1_Click(object sender, EventArgs e)
      {
         // With no row selected, OK does nothing, the dialog stays open and SelectedItem remains
         // null.
         if (listView1.SelectedItems.Count > 0)
         {
            selectedObject = listView1.SelectedItems[0].Tag;
            this.DialogResult = DialogResult.OK;
            Dispose();
         }
      }

      /// <summary>
      /// Null unless OK was pressed while a row was selected.
      /// </summary>
      public object SelectedItem
      {
         get { return selectedObject; }
      }

      private void listView1_SelectedIndexChanged(object sender, EventArgs e)
      {
      }

      private void listView1_DoubleClick(object sender, EventArgs e)
      {
         Object obj = listView1.SelectedItems[0].Tag;
         if (obj is Certificate)
            Utils.ShowCertificate((Certificate)obj);
      }

      protected override void Dispose(bool disposing)
      {
         if (disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      private void InitializeComponent()
      {
         this.components = new System.ComponentModel.Container();
         System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SelectionDialog));
         this.listView1 = new System.Windows.Forms.ListView();
         this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
         this.imageList1 = new System.Windows.Forms.ImageList(this.components);
         this.button1 = new System.Windows.Forms.Button();
         this.button2 = new System.Windows.Forms.Button();
         this.SuspendLayout();
         // 
         // listView1
         // 
         this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1});
         this.listView1.FullRowSelect = true;
         this.listView1.HideSelection = false;
         this.listView1.LabelWrap = false;
         this.listView1.Location = new System.Drawing.Point(12, 12);
         this.listView1.MultiSelect = false;
         this.listView1.Name = "listView1";
         this.listView1.Size = new System.Drawing.Size(287, 137);
         this.listView1.SmallImageList = this.imageList1;
         this.listView1.TabIndex = 0;
         this.listView1.UseCompatibleStateImageBehavior = false;
         this.listView1.View = System.Windows.Forms.View.Details;
         this.listView1.SelectedIndexChanged += new System.EventHandler(this.listView1_SelectedIndexChanged);
         this.listView1.DoubleClick += new System.EventHandler(this.listView1_DoubleClick);
         // 
         // columnHeader1
         // 
         this.columnHeader1.Text = "Certificate";
         this.columnHeader1.Width = 250;
         // 
         // imageList1
         // 
         this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
         this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
         this.imageList1.Images.SetKeyName(0, "");
         this.imageList1.Images.SetKeyName(1, "");
         // 
         // button1
         // 
         this.button1.Location = new System.Drawing.Point(71, 156);
         this.button1.Name = "button1";
         this.button1.Size = new System.Drawing.Size(75, 23);
         this.button1.TabIndex = 1;
         this.button1.Text = "OK";
         this.button1.UseVisualStyleBackColor = true;
         this.button1.Click += new System.EventHandler(this.button1_Click);
         // 
         // button2
         // 
         this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
         this.button2.Location = new System.Drawing.Point(164, 155);
         this.button2.Name = "button2";
         this.button2.Size = new System.Drawing.Size(75, 23);
         this.button2.TabIndex = 2;
         this.button2.Text = "Cancel";
         this.button2.UseVisualStyleBackColor = true;
         // 
         // SelectionDialog
         // 
         this.AcceptButton = this.button1;
         this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.CancelButton = this.button2;
         this.ClientSize = new System.Drawing.Size(311, 182);
         this.Controls.Add(this.button2);
         this.Controls.Add(this.button1);
         this.Controls.Add(this.listView1);
         this.MaximizeBox = false;
         this.MinimizeBox = false;
         this.Name = "SelectionDialog";
         this.ShowIcon = false;
         this.ShowInTaskbar = false;
         this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
         this.Text = "Select Certificate";
         this.TopMost = true;
         this.ResumeLayout(false);

      }
   }
}
