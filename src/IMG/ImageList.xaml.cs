/*
 * Keeps a bounded, scrolling list of thumbnail tiles and stores the full-size image data behind
 * them in a shared-memory map held by MapFileMgr. Adding a still saves the raw image into the map,
 * reduces it to 8-bit gray with automatic window level and width, shrinks it to 100 by 100 and
 * appends a tile. Once the list holds m_nFileNum tiles, each add first drops the oldest one. At
 * most one cine tile is kept, because adding another removes and reuses the existing one. Reads
 * for saving and lookup pass the list position to the map as its slot index. OnInitialize must
 * create the map before InitImageParam sizes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using Microsoft.Win32;
using MSG;
using iDetector;
using MapFile;
using System.Collections.Generic;

namespace IMG
{
    /// <summary>
    /// ImageList.xaml 的交互逻辑. User control. Operare as a image list . It has different function menu about image file.
    /// </summary>
    public partial class ImageList : UserControl
    {
        #region  Fields define
        /// <summary>
        /// Resolution passed to BitmapSource.Create; at 96 DPI one image pixel maps to one
        /// device-independent unit.
        /// </summary>
        const double DPIX = 96;
        const double DPIY = 96;
        /// <summary>
        /// Shared by all instances: each control takes the current value as its map identifier and
        /// then increments it, so two lists get different identifiers.
        /// </summary>
        private static int ListIndex = 0;
        private CRouteEvent m_clickEvent;
        public int ImgNumber { get { return m_nFileNum; } }  // Max image show in list
        public int ImgWidth = 1024;
        public int ImgHeight = 1024;
        public int Bps = 2;
        /// <summary>
        /// Capacity of both the list and the map. AddImage evicts from the front when the count
        /// reaches it, and InsertImage will not append past it.
        /// </summary>
        private int m_nFileNum = 10;      // default 10

        #endregion

        #region Public Fields
        public MapFile.MapFileMgr fileMap;
        public TelmeNiaImageData CurImage;
        public OneParamAction<StoreFileParams> SaveCine;
        /// <summary>
        /// Created once by InitCompressor and reused for every thumbnail; dstRegion is the single
        /// 100 by 100 gray8 buffer that each zoom writes into.
        /// </summary>
        ImageCompress compressor;
        AImageCompress.TPicRegion dstRegion;
        #endregion

        public ImageList()
        {
            InitializeComponent();
        }
        private void OnInitialize(object sender, EventArgs e)
        {
            m_clickEvent = new CRouteEvent();
            // The map is created here rather than in the constructor, so fileMap is null until
            // this handler has run.
            fileMap = new MapFileMgr(ListIndex, Enum_FileStoreMedium.eSharedMemory);
            ListIndex++;
        }
        private void ScrollToEnd()
        {
            if (ImageListPanel.Items.Count == 0) return;

            ImageListPanel.ScrollIntoView(ImageListPanel.Items[ImageListPanel.Items.Count - 1]);
        }

        /// <summary>
        /// Set image params. default max count is 10
        /// </summary>
        /// <param name="Imgwidth"></param>
        /// <param name="Imgheight"></param>
        /// <param name="bps"></param>
        public void InitImageParam(int Imgwidth, int Imgheight, int bps,int number = 10)
        {
            ImgWidth = Imgwidth;
            ImgHeight = Imgheight;
            Bps = bps;
            SetMapFileNumber(number);
        }

        /// <summary>
        /// Menu items function. Delete not available now.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            if (menuItem == null)
                return;

            // The action is chosen by the menu item's header text, so renaming a header disables
            // its branch.
            if (menuItem.Header.ToString() == "Save")
            {
                ImageItem item = ImageListPanel.SelectedItem as ImageItem;
                if (item == null) return;

                string filepath = FileDialog.SaveFile();
                // A null path ends the save without writing anything.
                if (filepath == null) return;

                //is Disk have enough space?
                long freespace = Utility.GetDiskFreeSpace(Utility.GetDiskName(filepath));
                // Estimated size of a 2-byte-per-pixel frame in megabytes, plus 2, with truncating
                // integer division. For example 1024 x 1024 gives 2 + 2 = 4, and 1000 x 1000 gives
                // 1 + 2 = 3. The factor is 2 regardless of Bps.
                int imagesize = ImgWidth * ImgHeight * 2 / 1024 / 1024 + 2;
                if (freespace <= imagesize)
                {
                    MessageBox.Show("No enough space!");
                    return;
                }
                try
                {
                    // A still tile is read back from the map slot at the selected position and
                    // written to the chosen file. A cine tile is handed to SaveCine with the whole
                    // range 0 to int.MaxValue, and nothing happens if no handler is set.
                    if (item.ItemType == Enum_ItemType.eStill)
                    {
                        TelmeNiaImageData image = fileMap.ReadImageFromFile(ImageListPanel.SelectedIndex);
                        if (image == null) return;
                        FileSave.Save(filepath, image);
                    }
                    else
                    {
                        if (SaveCine != null)
                        {
                            SaveCine(new StoreFileParams()
                            {
                                filePath = filepath,
                                startIndex = 0,
                                endIndex = int.MaxValue,
                            });
                        }
                    }
                }
                catch(Exception ex)
                {
                    // Any exception from reading or writing is shown in a message box instead of
                    // leaving the menu handler.
                    MessageBox.Show(string.Format("Save failed! Err={0}",ex.Message));
                }
            }
            else if (menuItem.Header.ToString() == "Delete")
            {

            }
        }
        protected override void OnPreviewMouseRightButtonDown(MouseButtonEventArgs e)
        {
            // Each right-button press clears the selection in the tunnelling preview phase, before
            // child elements of the control see the press.
            ImageListPanel.SelectedItem = null;
            base.OnPreviewMouseRightButtonDown(e);
        }

        /// <summary>
        /// Read Image data from index of files. Because it read data from shared memory, no copy action. 
        /// The result is valid until close image list or close memory map file.
        /// </summary>
        /// <returns></returns>
        public TelmeNiaImageData ReadSelectedImage()
        {           
            // SelectedIndex is -1 when nothing is selected and is passed on unchanged; the result
            // is also kept in CurImage.
            CurImage = fileMap.ReadImageFromFile(ImageListPanel.SelectedIndex);
            return CurImage;
        }
        private void SelectFile(object sender, SelectionChangedEventArgs e)
        {

        }
        public void RegisterEvent(RoutedEventHandler hander)
        {
            // Handlers attach to m_clickEvent, which OnInitialize creates, so registration must
            // come after initialization.
            m_clickEvent.SendEvent += hander;
        }

        #region Image function
        /// <summary>
        /// Init Image compression. Compress image to 100*100 then show in list box. 
        /// </summary>
        private void InitCompressor()
        {
            if (compressor == null)
            {
                compressor = new ImageCompress();
                // The destination is a fixed 100 by 100 area at one byte per pixel, so stride
                // equals width and the buffer holds 10,000 bytes.
                dstRegion = new AImageCompress.TPicRegion() { stride = 100, width = 100, height = 100 };
                dstRegion.pdata = new byte[dstRegion.width * dstRegion.height];
            }
        }

        /// <summary>
        /// Add image to image list and save to shared memory
        /// </summary>
        /// <param name="image"></param>
        /// <param name="frameNo"></param>
        public void AddImage(TelmeNiaImageData image,int frameNo=0)
        {
            if (image == null) return;
            // The full-resolution data is stored in the map before the thumbnail is built.
            fileMap.SaveImageToFile(image);   //save image data to shared memory

            ImageItem imageItem = new ImageItem(Enum_ItemType.eStill, frameNo);
            //check image compress
            InitCompressor();
            // The source region describes the full image as 8-bit gray at one byte per pixel, so
            // its stride is the image width; PicZoom then scales it into the 100 by 100 dstRegion.
            AImageCompress.TPicRegion src = new AImageCompress.TPicRegion() { stride = image.nWidth, height = image.nHeight, width = image.nWidth, pdata = CalcWinLevelWinWidth.GetGray8ImageByAutoWinLevelAndWidth(image.ImgData, image.nWidth, image.nHeight) };
            compressor.PicZoom(ref dstRegion, src);
            // Gray8 with a stride equal to the 100-pixel width matches the byte layout of
            // dstRegion.
            imageItem.Source = BitmapSource.Create(dstRegion.width, dstRegion.height, DPIX, DPIY,
               PixelFormats.Gray8, BitmapPalettes.BlackAndWhite, dstRegion.pdata, dstRegion.width);

            // Keeps the list at m_nFileNum tiles; with the default of 10, the eleventh add first
            // removes tile 0.
            if (ImageListPanel.Items.Count >= m_nFileNum)
            {
                ImageListPanel.Items.RemoveAt(0);
            }
            ImageListPanel.Items.Add(imageItem);
            ScrollToEnd();
        }

        /// <summary>
        /// Add image and set items to Cine
        /// </summary>
        /// <param name="image"></param>
        /// <param name="path"></param>
        public void AddImage(TelmeNiaImageData image,string path)
        {
            if (image == null) return;

            // An existing cine tile is taken out of the list and reused, so the list holds at most
            // one cine tile, placed at its end. A reused tile keeps the path and icon it was
            // created with.
            ImageItem imageItem = RemoveCineItem();
            if (imageItem == null)
            {
                imageItem = new ImageItem(Enum_ItemType.eCine, path);
            }
            //check image compress
            InitCompressor();

            AImageCompress.TPicRegion src = new AImageCompress.TPicRegion() { stride = image.nWidth, height = image.nHeight, width = image.nWidth, pdata = CalcWinLevelWinWidth.GetGray8ImageByAutoWinLevelAndWidth(image.ImgData, image.nWidth, image.nHeight) };
            compressor.PicZoom(ref dstRegion, src);
            imageItem.Source = BitmapSource.Create(dstRegion.width, dstRegion.height, DPIX, DPIY,
               PixelFormats.Gray8, BitmapPalettes.BlackAndWhite, dstRegion.pdata, dstRegion.width);

            if (ImageListPanel.Items.Count >= m_nFileNum)
            {
                ImageListPanel.Items.RemoveAt(0);
            }
            ImageListPanel.Items.Add(imageItem);

            //add image to cine mapfile
            fileMap.SaveImageToFile(image.nWidth, image.nHeight, path);
            ScrollToEnd();
        }

        /// <summary>
        /// Insert image to the slot of index and save to shared memory
        /// </summary>
        /// <param name="index"></param>
        /// <param name="image"></param>
        /// <param name="frameNo"></param>
        public void InsertImage(int index, TelmeNiaImageData image, int frameNo = 0)
        {
            // The map slot at index is written first, even when the list itself is not changed
            // below. Example with 3 tiles and capacity 10: index 1 updates tile 1, index 3 appends
            // a tile, and index 5 changes no tile.
            fileMap.InsertImageToFile(index, image.ImgData, image.nWidth, image.nHeight, image.Params);

            if (index < ImageListPanel.Items.Count)
            {
                ImageItem imageItem = ImageListPanel.Items.GetItemAt(index) as ImageItem;
                imageItem.No = frameNo.ToString();
                // Unlike AddImage, this shows the full-size 16-bit image with no windowing or
                // zooming; stride is width times bytes per pixel.
                imageItem.Source = BitmapSource.Create(image.nWidth, image.nHeight, DPIX, DPIY,
                PixelFormats.Gray16, BitmapPalettes.BlackAndWhite, image.ImgData, image.nWidth * image.nBytesPerPixel);
            }
            else if (index == ImageListPanel.Items.Count && index < m_nFileNum)
            {
                ImageItem imageItem = new ImageItem(Enum_ItemType.eStill, frameNo);

                imageItem.Source = BitmapSource.Create(image.nWidth, image.nHeight, DPIX, DPIY,
                    PixelFormats.Gray16, BitmapPalettes.BlackAndWhite, image.ImgData, image.nWidth * image.nBytesPerPixel);

                ImageListPanel.Items.Add(imageItem);
            }
        }
        /// <summary>
        /// Find cine item and remove from list
        /// </summary>
        /// <returns></returns>
        ImageItem RemoveCineItem()
        {
            ImageItem findItem = null;
            // The loop stops at the first cine tile and the removal happens after it, because
            // removing from Items while enumerating it would throw.
            foreach (ImageItem item in ImageListPanel.Items)
            {
                if (item.ItemType == Enum_ItemType.eCine)
                {
                    findItem = item;
                    // The map's cine entry is dropped together with the tile.
                    fileMap.RemoveCineItem();
                    break;
                }
            }
            if (findItem != null)
            {
                ImageListPanel.Items.Remove(findItem);
            }
            return findItem;
        }

        // no lock get data or frame no

        /// <summary>
        /// Get last image data thread safety?
        /// </summary>
        /// <returns></returns>
        public byte[] GetLastItemImageData()
        {
            if (ImageListPanel.Items.Count == 0) return null;

            int last = ImageListPanel.Items.Count - 1;
            // A fresh buffer sized from ImgWidth, ImgHeight and Bps receives the data of the last
            // list position; an empty list returns null instead.
            TelmeNiaImageData imagedata = new TelmeNiaImageData(ImgWidth, ImgHeight,Bps);
            fileMap.ReadImageFromFile(last, imagedata, imagedata.nWidth, imagedata.nHeight);
            return imagedata.ImgData;
        }

        /// <summary>
        /// Get last image frameNo.  thread safety? Because it will block ui
        /// </summary>
        /// <returns></returns>
        public int GetLastItemImageFrameNo()
        {
            // An empty list returns 0, the same value as a frame numbered 0.
            if (ImageListPanel.Items.Count == 0) return 0;

            int last = ImageListPanel.Items.Count - 1;
            TelmeNiaImageData imagedata = new TelmeNiaImageData(ImgWidth, ImgHeight, Bps);
            // The whole frame is read back just to obtain its frame number.
            fileMap.ReadImageFromFile(last, imagedata, imagedata.nWidth, imagedata.nHeight);
            return imagedata.GetFrameNo();
        }
        #endregion

        public void OnClose()
        {
            // Releases the shared-memory map held in fileMap.
            fileMap.DisposeMemoryMapFile();
        }

        public void Clear()
        {
            ImageListPanel.Items.Clear();
            // Tiles and map entries are cleared together, so list positions keep matching map
            // slots.
            fileMap.ResetFileMap();         
        }

        private void SetMapFileNumber(int number)
        {
            m_nFileNum = number;     
            // Existing tiles are dropped because the map is rebuilt below with the new capacity
            // and slot size, for example 1024 x 1024 x 2 = 2,097,152 bytes per slot.
            ImageListPanel.Items.Clear();
            fileMap.CreateFileMap(number, ImgWidth * ImgHeight * Bps);
        }
    }
}
