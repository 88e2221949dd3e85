-- Bảng màn hình TV: số thứ tự (stt) đang phục vụ tại từng quầy (quay) của đơn vị (mabvbh)
CREATE TABLE IF NOT EXISTS public.outtv (
    mabvbh VARCHAR(20) NOT NULL DEFAULT '',
    quay VARCHAR(50) NOT NULL DEFAULT '',
    stt INTEGER NOT NULL DEFAULT 0
);
