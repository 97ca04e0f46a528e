using DuoDisplay.Core.Protocol;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace DuoDisplay.Windows.Video;

// BGRA → NV12 변환기: 복제 프레임의 크기·형식에 맞춰 만들고, 출력은 nv12 링 슬롯마다 뷰 하나
internal sealed partial class DesktopCapture {
    private void BuildProcessor(Texture2DDescription frameDesc) {
        DisposeProcessor();
        // The copy target keeps the duplicated frame's size and format and is readable by the video processor.
        bgra = Device.CreateTexture2D(new Texture2DDescription(frameDesc.Format, frameDesc.Width, frameDesc.Height, 1, 1,
            BindFlags.RenderTarget | BindFlags.ShaderResource, ResourceUsage.Default));
        var rate = new Rational(DisplayGeometry.RefreshRate, 1);
        processorEnumerator = videoDevice.CreateVideoProcessorEnumerator(new VideoProcessorContentDescription {
            InputFrameFormat = VideoFrameFormat.Progressive,
            InputFrameRate = rate, InputWidth = frameDesc.Width, InputHeight = frameDesc.Height,
            OutputFrameRate = rate, OutputWidth = (uint)size.Width, OutputHeight = (uint)size.Height,
            Usage = VideoUsage.OptimalSpeed,
        });
        processor = videoDevice.CreateVideoProcessor(processorEnumerator, 0);
        inputView = videoDevice.CreateVideoProcessorInputView(bgra, processorEnumerator, new VideoProcessorInputViewDescription {
            ViewDimension = VideoProcessorInputViewDimension.Texture2D,
        });
        for (var i = 0; i < RingSize; i++)
            outputViews[i] = videoDevice.CreateVideoProcessorOutputView(nv12[i], processorEnumerator, new VideoProcessorOutputViewDescription {
                ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
            });
        // What the encoder declares: full-range RGB in, BT.709 studio-range (16–235) YCbCr out.
        videoContext.VideoProcessorSetStreamColorSpace(processor, 0, new VideoProcessorColorSpace { RGB_Range = 0 });
        videoContext.VideoProcessorSetOutputColorSpace(processor, new VideoProcessorColorSpace { YCbCr_Matrix = 1, Nominal_Range = 1 });
        source = (frameDesc.Width, frameDesc.Height, frameDesc.Format);
    }
}
